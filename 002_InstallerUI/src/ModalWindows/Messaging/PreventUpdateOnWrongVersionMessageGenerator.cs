/*
 * Before a configured action, inspects the completed plan and prepares an error when the package
 * is planned as an upgrade over an installed version newer than the bundle's own. ShowMessage
 * shows that error with a single close button and always answers Cancel, so the action does not go
 * on. It is exported to MEF as a non-shared before-action generator, and ShowMessage reads the
 * _message that GenerateMessage wrote on the same instance.
 */
namespace InstallerUI.ModalWindows.Messaging
{
   using System;
   using System.ComponentModel.Composition;
   using System.Linq;
   using System.Windows;
   using InstallerAPI.Common;
   using InstallerAPI.Enumeration;
   using InstallerAPI.Extensions;
   using InstallerAPI.Messaging;
   using InstallerUI.InstallerTools;
   using InstallerUI.InstallPrepare.Interfaces;
   using InstallerUI.InstallProcess.PackageCommands;
   using InstallerUI.ModalWindows.Messaging.Events;

   /// <summary>
   /// Stops a planned upgrade of the package, with an error, when the installed version (the
   /// detected package in the plan) is newer than the package in this bundle.
   /// </summary>
   [Export(typeof(IBeforeActionMessageGenerator))]
   [ExportMetadata("Type", SupportedMessageTypes.PreventUpdateOnWrongVersion)]
   [PartCreationPolicy(CreationPolicy.NonShared)]
   internal sealed class PreventUpdateOnWrongVersionMessageGenerator: PackageMessageGenerator
   {
      [ImportingConstructor]
      public PreventUpdateOnWrongVersionMessageGenerator( [Import(typeof(IEngineWrapper))] IEngineWrapper engine, [Import(typeof(IBootstrapperApplicationData))] IBootstrapperApplicationData bootstrapperApplicationData )
         : base( engine, bootstrapperApplicationData )
      {
      }

      public override Boolean GenerateMessage( EventArgs args )
      {
         // Only plan-completed arguments carry the planned packages; any other event, or another
         // action name, leaves the generator silent.
         var plan = args as PlanCompletedBeforeApplyingEventArgs;
         if (plan == null || !StringComparer.OrdinalIgnoreCase.Equals( plan.Action, _metaData.Before )) {
            return false;
         }
         // The package must be in the plan with the Upgrade flag in its forward command; HasFlag
         // also accepts commands that combine Upgrade with other flags, and a package absent from
         // the plan yields null.
         var installed = plan.PlannedPackages.FirstOrDefault( p => p.Package.Id.Equals( _packageId, StringComparison.InvariantCultureIgnoreCase ) && p.ForwardCommand.HasFlag( BootstrapperMode.Upgrade ) )?.Package;
         if (installed == null) {
            return false;
         }
         // First throws InvalidOperationException if the bundle data lacks the package id.
         var package = _bootstrapperApplicationData.Data.Packages.First( p => p.Id.Equals( _packageId, StringComparison.InvariantCultureIgnoreCase ) );
         // Equal or older installed versions pass: installed 2.1.0 against bundled 2.0.0 compares
         // above zero and produces the error, while installed 2.0.0 does not.
         if (Tools.CompareVersions( _engine, installed.Version, package.Version ) <= 0) {
            return false;
         }
         // The text gets the installed product's display name and version, then the bundle's
         // version.
         _message = String.Format( Defines.GetLocalizedString( "PackageAlerts_installedVersionNewer" ), installed.DisplayName, installed.Version, package.Version );
         return true;
      }

      public override MessageBoxResult ShowMessage( IUIInteractionService service )
      {
         var buttons = new MessagingBoxButtons( MessageBoxButton.OK );
         buttons[MessageBoxButtonType.DialogYesButton].SetCloseErrorWindowButton();
         service.RunOnUIThreadSynchronously( () => service.ShowDialog( _message, ExceptionExtensions.DisplayProductName(), MessageBoxImage.Error, buttons, null ) );
         // The dialog's result is discarded; Cancel is returned whatever the user does.
         return MessageBoxResult.Cancel;
      }
   }
}
