/*
 * A modal message box window with a text area and up to three buttons, Yes, No and Cancel. Each
 * public constructor first runs the private one, which stores the inputs, builds the XAML content
 * and fills the title and message. It then sets button texts and visibility, either from an
 * IMessageBoxButtons description or from a plain WPF MessageBoxButton value with fixed localized
 * texts. Clicking a button records a MessageBoxResult, maps it to DialogResult and closes the
 * window, so callers read MessageBoxResult after the dialog ends.
 */
namespace InstallerUI.ModalWindows
{
   using System;
   using System.Windows;
   using System.Windows.Controls;
   using InstallerAPI.Common;
   using InstallerAPI.Enumeration;
   using InstallerAPI.Extensions;
   using InstallerAPI.Messaging;
   using InstallerUI.InstallerTools;

   internal sealed partial class CustomDialogWindow
   {
      /// <summary>
      /// Backs the Image property; the default is MessageBoxImage.None when no icon is given.
      /// </summary>
      public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof( MessageBoxImage ), typeof( CustomDialogWindow ), new PropertyMetadata( MessageBoxImage.None ) );

      /// <summary>
      /// Backs the Error property; when it is non-null, its text is added below the message in
      /// Init.
      /// </summary>
      public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register("Error", typeof( Exception ), typeof( CustomDialogWindow ), new PropertyMetadata( null ) );

      /// <summary>
      /// Set only through the MessageBoxResult setter so that DialogResult stays in step with it.
      /// </summary>
      private MessageBoxResult _messageBoxResult;
      private readonly IEngineWrapper _engine;
      private readonly String _message;
      private readonly String _caption;

      /// <exception cref="System.TypeInitializationException">A static constructor throws an exception.</exception>
      private CustomDialogWindow( IEngineWrapper engineWrapper, String message, String caption, MessageBoxImage icon, Exception exception )
      {
         // Image and Error are set before InitializeComponent, so XAML bindings to them see the
         // final values when the content is built.
         this._engine = engineWrapper;
         this._message = message;
         this._caption = caption;
         Image = icon;
         Error = exception;

         InitializeComponent();
         // Init must run after InitializeComponent, because MessageTextBox exists only once the
         // XAML content is loaded.
         Init();
      }

      /// <exception cref="TypeInitializationException">A static constructor throws an exception</exception>
      public CustomDialogWindow( IEngineWrapper engineWrapper, String message, String caption, MessageBoxImage icon, IMessageBoxButtons buttons, Exception exception )
      :this( engineWrapper, message, caption, icon, exception )
      {
         SetButtons( buttons );
      }

      /// <exception cref="TypeInitializationException">A static constructor throws an exception</exception>
      public CustomDialogWindow( IEngineWrapper engineWrapper, String message, String caption, MessageBoxImage icon, MessageBoxButton buttons, Exception exception )
      : this( engineWrapper, message, caption, icon, exception )
      {
         SetButtons( buttons );
      }

      public MessageBoxImage Image
      {
         get { return (MessageBoxImage)GetValue( ImageProperty ); }
         set { SetValue( ImageProperty, value ); }
      }

      public Exception Error
      {
         get { return (Exception)GetValue( ErrorProperty ); }
         set { SetValue( ErrorProperty, value ); }
      }
      
      /// <summary>
      /// Holds the button the user clicked and stays at None until a click; a No click gives
      /// DialogResult null, so only this property tells No from None.
      /// </summary>
      public MessageBoxResult MessageBoxResult
      {
         get { return _messageBoxResult; }
         private set
         {
            _messageBoxResult = value;
            DialogResult = GetDialogResult( _messageBoxResult );
         }
      }

      private void Init()
      {
         // When an exception is present, the message becomes the plain message, a line break, and
         // then the exception text from ToText.
         String message = Error != null
                                        ? _message + Environment.NewLine + Error.ToText()
                                        : _message;
         // A null caption falls back to the engine's DisplayProductName value; an empty caption is
         // kept as it is.
         Title = _caption ?? _engine["DisplayProductName"];
         MessageTextBox.Text = message;
      }

      /// <summary>
      /// Applies each described button's text and tooltip, then shows or hides the buttons from the
      /// collection's pattern; any button type other than Yes, No or Cancel throws
      /// ArgumentOutOfRangeException.
      /// </summary>
      private void SetButtons( IMessageBoxButtons buttons )
      {
         foreach (IMessageBoxButton button in buttons.Buttons)
         {
            switch (button.Pattern)
            {
               case MessageBoxButtonType.DialogYesButton:
                  SetYesButtonText( button.Text, button.ToolTip );
                  break;
               case MessageBoxButtonType.DialogNoButton:
                  SetNoButtonText( button.Text, button.ToolTip );
                  break;
               case MessageBoxButtonType.DialogCancelButton:
                  SetCancelButtonText( button.Text, button.ToolTip );
                  break;
               default:
                  throw new ArgumentOutOfRangeException("MessageBoxButtonType");
            }
         }
         SetButtonsVisibility( buttons.Pattern );
      }

      private void SetCancelButtonText( String text, String toolTip = null )
      {
         CancelButton.Content = text;
         // The tooltip is replaced only when it has visible text, so a null or blank tooltip
         // leaves the existing one unchanged.
         if (toolTip.IsNotNullOrWhiteSpace())
         {
            CancelButton.ToolTip = toolTip;
         }
      }

      private void SetNoButtonText( String text, String toolTip = null )
      {
         NoButton.Content = text;
         if (toolTip.IsNotNullOrWhiteSpace())
         {
            NoButton.ToolTip = toolTip;
         }
      }

      private void SetYesButtonText( String text, String toolTip = null )
      {
         YesButton.Content = text;
         if (toolTip.IsNotNullOrWhiteSpace())
         {
            YesButton.ToolTip = toolTip;
         }
      }

      /// <summary>
      /// Uses fixed localized texts for all three buttons whatever the pattern;
      /// SetButtonsVisibility then hides the ones the pattern does not use.
      /// </summary>
      private void SetButtons( MessageBoxButton buttons )
      {
         SetNoButtonText( Defines.GetLocalizedString( "ReallyExit_cancelExitText" ) );
         SetYesButtonText( Defines.GetLocalizedString( "License_licenseClose" ) );
         SetCancelButtonText( Defines.GetLocalizedString( "MainMenu_butCancel" ) );
         SetButtonsVisibility( buttons );
      }

      /// <summary>
      ///  Show/Hide buttons according to the enum parameter.
      /// </summary>
      private void SetButtonsVisibility( MessageBoxButton pattern )
      {
         // Yes is always shown, and it also serves as the OK button. For example, OK shows only
         // Yes, OKCancel shows Yes and Cancel, and YesNo shows Yes and No.
         YesButton.Visibility = Visibility.Visible;
         NoButton.Visibility =
         pattern == MessageBoxButton.YesNoCancel || pattern == MessageBoxButton.YesNo ? Visibility.Visible : Visibility.Collapsed;
         CancelButton.Visibility =
         pattern == MessageBoxButton.YesNoCancel || pattern == MessageBoxButton.OKCancel ? Visibility.Visible : Visibility.Collapsed;
      }

      private void NoButtonOnClick( Object sender, RoutedEventArgs e )
      {
         MessageBoxResult = MessageBoxResult.No;
         Close();
      }

      private void YesButtonOnClick( Object sender, RoutedEventArgs e )
      {
         MessageBoxResult = MessageBoxResult.Yes;
         Close();
      }

      private void CancelButtonOnClick( Object sender, RoutedEventArgs e )
      {
         MessageBoxResult = MessageBoxResult.Cancel;
         Close();
      }

      /// <summary>
      /// Maps a result to a nullable DialogResult: Yes and OK give true, Cancel gives false, and
      /// None and No give null. Any other value throws ArgumentOutOfRangeException.
      /// </summary>
      private static Boolean? GetDialogResult( MessageBoxResult result ) {
         switch ( result ) {
            case MessageBoxResult.None:
            case MessageBoxResult.No:
               return null;
            case MessageBoxResult.OK:
            case MessageBoxResult.Yes:
               return true;
            case MessageBoxResult.Cancel:
               return false;
            default:
               throw new ArgumentOutOfRangeException( "MessageBoxResult" );
         }
      }

   }
}
