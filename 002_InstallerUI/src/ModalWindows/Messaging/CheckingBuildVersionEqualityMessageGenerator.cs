/*
 * Checks, before a configured bundle action, whether products registered under the package's
 * upgrade code carry versions other than the one this bundle ships, and warns with Continue and
 * Cancel if so. It is exported to MEF as a before-action generator with a new instance per import.
 * The _message set by GenerateMessage therefore belongs to that instance, and ShowMessage must run
 * only after GenerateMessage has returned true. The package id and the action to react to are
 * inherited from the base class.
 */
namespace InstallerUI.ModalWindows.Messaging
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel.Composition;
   using System.Linq;
   using System.Windows;
   using InstallerAPI.Common;
   using InstallerAPI.Enumeration;
   using InstallerAPI.Extensions;
   using InstallerAPI.Messaging;
   using InstallerAPI.Messaging.Events;
   using InstallerUI.InstallerTools;
   using InstallerUI.InstallPrepare.Interfaces;
   using InstallerUI.Msi;

   /// <summary>
   /// Warns, with Continue and Cancel, when the products installed under the upgrade code of the
   /// package have another version than the package in this bundle.
   /// </summary>
   [Export(typeof(IBeforeActionMessageGenerator))]
   [ExportMetadata("Type", SupportedMessageTypes.CheckingBuildVersionEquality)]
   [PartCreationPolicy(CreationPolicy.NonShared)]
   internal sealed class CheckingBuildVersionEqualityMessageGenerator: PackageMessageGenerator
   {
      [ImportingConstructor]
      public CheckingBuildVersionEqualityMessageGenerator( [Import(typeof(IEngineWrapper))] IEngineWrapper engine, [Import(typeof(IBootstrapperApplicationData))] IBootstrapperApplicationData bootstrapperApplicationData )
         : base( engine, bootstrapperApplicationData )
      {
      }

      public override Boolean GenerateMessage( EventArgs args )
      {
         // Event arguments that are not IActionEventArgs give a null action, which never matches a
         // non-null Before; the match ignores case, so install equals Install.
         if (!StringComparer.OrdinalIgnoreCase.Equals( (args as IActionEventArgs)?.Action, _metaData.Before )) {
            return false;
         }
         // First throws InvalidOperationException when the bundle data has no package with this
         // id; ids compare without regard to case.
         var package = _bootstrapperApplicationData.Data.Packages.First( p => p.Id.Equals( _packageId, StringComparison.InvariantCultureIgnoreCase ) );
         var installedVersions = new List<String>();
         // The versions of all products found under the upgrade code are appended to the list;
         // with none installed it stays empty.
         MsiExtensions.GetProductVersion( _engine, package.UpgradeCode, installedVersions );
         // Every installed version that does not compare equal is kept, older and newer alike:
         // installed 1.2.0 and 1.3.0 against package 1.3.0 leave only 1.2.0.
         var otherVersions = installedVersions.Where( v => Tools.CompareVersions( _engine, v, package.Version ) != 0 ).ToList();
         if (!otherVersions.Any()) {
            return false;
         }
         // The first product under the upgrade code gives the installed product's name.
         _engine.GetProductCodeByUpgradeCode( package.UpgradeCode, out var productCode );
         MsiExtensions.GetDisplayName( _engine, productCode, out var displayName );
         // The localized text gets the display name, then the differing versions joined with
         // commas (such as 1.2.0, 1.1.5), then the bundle's version.
         _message = String.Format( Defines.GetLocalizedString( "PackageAlerts_installedVersionDiffers" ), displayName, String.Join( ", ", otherVersions ), package.Version );
         return true;
      }

      public override MessageBoxResult ShowMessage( IUIInteractionService service )
      {
         // An OK/Cancel dialog whose Yes-type button is set up as Continue and whose cancel button
         // as Cancel.
         var buttons = new MessagingBoxButtons( MessageBoxButton.OKCancel );
         buttons[MessageBoxButtonType.DialogYesButton].SetContinueButton();
         buttons[MessageBoxButtonType.DialogCancelButton].SetCancelButton();
         // Runs the dialog on the UI thread and blocks until it closes, so this method may be
         // called from any thread.
         var answer = service.RunOnUIThreadSynchronously( () => service.ShowDialog( _message, ExceptionExtensions.DisplayProductName(), MessageBoxImage.Warning, buttons, null ) );
         // Cancel (or closing the window) gives false; a silent run shows nothing and goes on.
         return answer == false ? MessageBoxResult.Cancel : MessageBoxResult.Yes;
      }
   }
}
