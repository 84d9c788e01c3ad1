/*
 * Helpers that read dialog results and severity levels and that fill button texts with localized
 * strings.
 */
namespace InstallerUI.ModalWindows.Messaging
{
   using System;
   using System.Windows;
   using InstallerAPI.Enumeration;
   using InstallerAPI.Messaging;
   using InstallerUI.InstallerTools;

   internal static class MessagingExtensions {

      public static Boolean IsCanceled( this MessageBoxResult dialogResult ) {
         // No counts as canceled as well as Cancel, so declining a Yes/No alert stops the action.
         return dialogResult == MessageBoxResult.Cancel || dialogResult == MessageBoxResult.No;
      }

      public static Boolean IsCritical( this SeverityLevel severity ) {
         // Uses flag checks, so a combined severity that includes either Error or Fatal counts as
         // critical.
         return severity.HasFlag( SeverityLevel.Error ) || severity.HasFlag( SeverityLevel.Fatal );
      }

      public static void SetContinueButton( this IMessageBoxButton button ) {
         button.Text = Defines.GetLocalizedString( "CompatAnalyze_compatContinue" );
      }

      public static void SetCloseErrorWindowButton( this IMessageBoxButton button ) {
            // Removes the "{0}" placeholder from the localized title, closes the double space this
            // leaves, and trims the ends; for example, "A {0} B" becomes "A B".
            button.Text = Defines.GetLocalizedString( "CancelInstall_cancelInstallTitle" ).Replace("{0}", String.Empty).Replace("  ", " ").Trim();
      }

      public static void SetCloseInformationWindowButton( this IMessageBoxButton button )
      {
         button.Text = Defines.GetLocalizedString( "License_licenseClose" );
      }

      public static void SetNoButton(this IMessageBoxButton button ) {
         button.Text = Defines.GetLocalizedString( "ReallyExit_cancelExitText" );
      }

      public static void SetCancelButton( this IMessageBoxButton button )
      {
         button.Text = Defines.GetLocalizedString( "MainMenu_butCancel" );
      }
   }
}
