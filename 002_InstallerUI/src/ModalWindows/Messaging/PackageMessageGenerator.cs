/*
 * Abstract base for generators that build and show a message before a package action, holding the
 * engine, bootstrapper data and a per-package configuration. SetMessageConfiguration fills in the
 * package id and metadata that subclasses read in GenerateMessage and ShowMessage.
 */
namespace InstallerUI.ModalWindows.Messaging
{
   using System;
   using System.Windows;
   using InstallerAPI.Common;
   using InstallerAPI.Messaging;
   using InstallerUI.InstallPrepare.Interfaces;

   /// <summary>
   /// What the program's own generators share: the package and the settings they are configured
   /// with, and the copy the factory makes for each package.
   /// </summary>
   internal abstract class PackageMessageGenerator: IBeforeActionMessageGenerator, ICloneable
   {
      protected readonly IEngineWrapper _engine;
      protected readonly IBootstrapperApplicationData _bootstrapperApplicationData;
      protected String _packageId;
      protected IMessageMetaData _metaData;
      protected String _message;

      protected PackageMessageGenerator( IEngineWrapper engine, IBootstrapperApplicationData bootstrapperApplicationData )
      {
         _engine = engine;
         _bootstrapperApplicationData = bootstrapperApplicationData;
      }

      /// <summary>
      /// Only the metadata counts here, so a package id set with null metadata still reads as
      /// unset.
      /// </summary>
      public Boolean IsSet => _metaData != null;

      public abstract Boolean GenerateMessage( EventArgs args );

      public abstract MessageBoxResult ShowMessage( IUIInteractionService service );

      public void SetMessageConfiguration( String packageId, IMessageMetaData metaData )
      {
         _packageId = packageId;
         _metaData = metaData;
      }

      public IMessageMetaData GetMessageConfiguration() => _metaData;

      /// <summary>
      /// The copy is shallow: it shares the engine, data and metadata objects, but setting a new
      /// configuration on it leaves the original's fields unchanged.
      /// </summary>
      public Object Clone() => MemberwiseClone();
   }
}
