/*
 * Describes a single dialog button: its fixed kind, which is set once in the constructor, and an
 * editable text and tooltip.
 */
namespace InstallerUI.ModalWindows.Messaging
{
   using InstallerAPI.Enumeration;
   using InstallerAPI.Messaging;

   internal sealed class MessagingBoxButton: IMessageBoxButton
   {
      public MessagingBoxButton( MessageBoxButtonType pattern )
      {
         Pattern = pattern;
      }

      #region IMessageBoxButton Members

      public MessageBoxButtonType Pattern { get; private set; }

      public string Text{get;set;}

      public string ToolTip { get; set; }

      #endregion
   }
}
