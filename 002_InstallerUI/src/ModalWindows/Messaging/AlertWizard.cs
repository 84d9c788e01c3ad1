/*
 * Shows configured alert messages before installer actions, and any one of them can cancel the
 * action. Initialize builds one PackageAlertConfiguration per package and passes them to
 * MessageGeneratorFactory, and it keeps the non-null generators in a concurrent bag.
 * BeforeActionEventHandler runs those generators when an action is about to start. Initialize must
 * run first; until it does, or if there are no packages, the bag is empty and the handler cancels
 * nothing.
 */
namespace InstallerUI.ModalWindows.Messaging
{
   using System;
   using System.Collections.Concurrent;
   using System.ComponentModel;
   using System.ComponentModel.Composition;
   using System.Linq;
   using System.Windows;
   using ConfigActions;
   using InstallerAPI.Common;
   using InstallerAPI.Extensions;
   using InstallerAPI.Messaging;
   using InstallerAPI.Messaging.Events;
   using InstallerUI.InstallPrepare.Interfaces;

   /// <summary>
   /// Exported as a shared MEF part, so every importer gets the same instance and the same set of
   /// generators.
   /// </summary>
   [Export(typeof(IAlertWizard))]
   [PartCreationPolicy(CreationPolicy.Shared)]
   public class AlertWizard: IAlertWizard
   {
      private readonly IEngineWrapper _engine;
      private readonly IUIInteractionService _interactionService;
      private readonly IBootstrapperApplicationData _bootstrapperApplicationData;
      private readonly ConcurrentBag<IMessageGenerator> _messageGenerators;

      [ImportingConstructor]
      public AlertWizard([Import(typeof(IEngineWrapper))] IEngineWrapper engine, [Import(typeof(IUIInteractionService))] IUIInteractionService interactionService, [Import(typeof(IBootstrapperApplicationData))] IBootstrapperApplicationData bootstrapperApplicationData )
      {
         _engine = engine;
         _interactionService = interactionService;
         _bootstrapperApplicationData = bootstrapperApplicationData;
         _messageGenerators = new ConcurrentBag<IMessageGenerator>();
      }

      /// <summary>
      /// Initialize an instance of <see cref="AlertWizard"/>, attach all found generators.
      /// </summary>
      public void Initialize()
      {
         _engine.LogVerbose( "AlertWizard: is Initialize(-ing)." );
         // A null application data chain or an empty package list logs an error and returns, so
         // any generators from an earlier call are kept.
         if ( _bootstrapperApplicationData?.Data?.Packages == null || !_bootstrapperApplicationData.Data.Packages.Any() ) {
            _engine.LogError( "Can not Initialize of AlertWizard because of there is not a packages." );
            return;
         }

         var configurations = _bootstrapperApplicationData.Data.Packages.Select( p => new PackageAlertConfiguration( _engine, p.Id ) ).ToList();
         if ( configurations.Any() ) {
            // Clears generators from an earlier call, so a repeated Initialize replaces the set
            // rather than adding to it.
            Reset();
            // The factory yields its results lazily, so the MEF import and the configuration
            // matching run while this loop enumerates them.
            var generators = MessageGeneratorFactory.BuildMessageGenerators( configurations, _engine );
            foreach ( var generator in generators ) {
               if ( generator != null ) {
                  _messageGenerators.Add( generator );
               }
            }
         }
         _engine.LogVerbose( $"{nameof( AlertWizard )}: {nameof( Initialize )}(-d) for [{_messageGenerators.Count}] prepared generators for messages." );
      }

      public void BeforeActionEventHandler( object sender, CancelEventArgs args )
      {
         // Only before-action generators are shown. TakeWhile stops at the first generator after
         // Cancel becomes true, so once one message cancels, no further messages appear.
         foreach ( var generator in _messageGenerators.OfType<IBeforeActionMessageGenerator>().TakeWhile( generator => !args.Cancel ) ) {
            try {
               // A No or Cancel answer sets Cancel, while None (nothing shown) or Yes leaves it as
               // it was.
               args.Cancel |= ShowMessage( generator, args ).IsCanceled();//use binary OR to avoid showing up another message an damage a customer.
            }
            catch (Exception e) when( e.IsOverallHandledException() ) {
               var configuration = generator.GetMessageConfiguration();
               // The exception counts as critical when the generator's severity has the Error or
               // Fatal flag. Only an explicit true from HandleException lets the loop go on; false
               // or null cancels the action.
               var handled = e.HandleException( _engine, severityLevel:configuration.Severity.IsCritical() );
               if( handled == true ) {
                  continue;
               }
               args.Cancel = true;
            }
         }//end of loop

         // The cancellation is logged only when the event args also carry a non-blank action name.
         var actionName = (args as IActionEventArgs)?.Action;
         if ( args.Cancel && actionName.IsNotNullOrWhiteSpace() ) {
            _engine.LogVerbose( $"AlertWizard: {actionName} is canceled by user." );
         }
      }

      private void Reset()
      {
         // Empties the bag one item at a time with TryTake until IsEmpty reports true.
         while (!_messageGenerators.IsEmpty)
         {
            IMessageGenerator messageGenerator;
            _messageGenerators.TryTake( out messageGenerator );
         }
      }

      /// <summary>
      /// Returns None, which does not cancel, when the generator has no configuration or decides to
      /// produce no message for these args; otherwise the generator shows its message through the
      /// interaction service.
      /// </summary>
      private MessageBoxResult ShowMessage( IMessageGenerator messageGenerator, EventArgs eventArgs ) {
         if (!messageGenerator.IsSet) {
            return MessageBoxResult.None;
         }
         if (!messageGenerator.GenerateMessage( eventArgs )) {
            return MessageBoxResult.None;
         }
         return messageGenerator.ShowMessage( _interactionService );
      }

   }
}
