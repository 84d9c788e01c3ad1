/*
 * Builds the set of button descriptions for a WPF MessageBoxButton pattern, keyed by button kind,
 * so that callers can set each button's text before the dialog reads them. OK uses the Yes slot.
 */
namespace InstallerUI.ModalWindows.Messaging
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Windows;
   using InstallerAPI.Enumeration;
   using InstallerAPI.Messaging;

   internal sealed class MessagingBoxButtons: IMessageBoxButtons
   {
      /// <summary>
      /// Holds at most one button per kind; the pattern checks below never add the same kind twice
      /// for one pattern.
      /// </summary>
      private readonly IDictionary<MessageBoxButtonType, IMessageBoxButton> _buttons;

      public MessagingBoxButtons( MessageBoxButton pattern )
      {
         Pattern = pattern;
         _buttons = new Dictionary<MessageBoxButtonType, IMessageBoxButton>();
         FillCollectionWithButtons();
      }

      #region IMessageBoxButtons Members

      public MessageBoxButton Pattern { get; private set; }

      public IEnumerable<IMessageBoxButton> Buttons
      {
         // Returns a new list on each call, so callers can enumerate it while the dictionary stays
         // unchanged.
         get { return _buttons.Values.ToList(); }
      }

      public IMessageBoxButton this[MessageBoxButtonType pattern]
      {
         get
         {
            if (!_buttons.ContainsKey( pattern ))
            {
               // Asking for a button the pattern lacks throws, for example the No button on an
               // OKCancel set.
               throw new IndexOutOfRangeException( String.Format( "{0:G} does not have any button with type {1:G}.", Pattern, pattern ) );
            }
            return _buttons[pattern];
         }
      }

      #endregion

      /// <summary>
      /// Each pattern matches a fixed set of checks: OK gives Yes; OKCancel gives Yes and Cancel;
      /// YesNo gives Yes and No; YesNoCancel gives Cancel, Yes and No.
      /// </summary>
      private void FillCollectionWithButtons()
      {
         if (Pattern == MessageBoxButton.OKCancel || Pattern == MessageBoxButton.OK)
         {
            _buttons.Add( MessageBoxButtonType.DialogYesButton, new MessagingBoxButton( MessageBoxButtonType.DialogYesButton ) );
         }
         if (Pattern == MessageBoxButton.OKCancel || Pattern == MessageBoxButton.YesNoCancel)
         {
            _buttons.Add( MessageBoxButtonType.DialogCancelButton, new MessagingBoxButton( MessageBoxButtonType.DialogCancelButton ) );
         }
         if (Pattern == MessageBoxButton.YesNoCancel || Pattern == MessageBoxButton.YesNo)
         {
            _buttons.Add( MessageBoxButtonType.DialogYesButton, new MessagingBoxButton( MessageBoxButtonType.DialogYesButton ) );
            _buttons.Add( MessageBoxButtonType.DialogNoButton, new MessagingBoxButton( MessageBoxButtonType.DialogNoButton ) );
         }
      }
   }
}
