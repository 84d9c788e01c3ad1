/*
 * Turns package alert configurations into configured before-action message generators. It imports
 * every MEF-exported IBeforeActionMessageGenerator once. For each configuration entry with a
 * non-blank Before value, it yields a clone of each generator whose Type matches, set up for that
 * package and entry. Results come from an iterator, so nothing runs until the caller enumerates
 * them.
 */
namespace InstallerUI.ModalWindows.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ConfigActions;
    using InstallerAPI;
    using InstallerAPI.Common;
    using InstallerAPI.Extensions;
    using InstallerAPI.MefImpl;
    using InstallerAPI.Messaging;

    internal static class MessageGeneratorFactory
    {
        public static IEnumerable<IMessageGenerator> BuildMessageGenerators( IEnumerable<PackageAlertConfiguration> packageAlertConfigurations, IEngineWrapper engine )
        {
            IEnumerable<Lazy<IBeforeActionMessageGenerator, IMessageGeneratorMetaData>> generatorsOrDefault;
            // If the import finds nothing, beforeGeneratorsExist is false and no generator is
            // yielded for any package.
            Mef.TryImportValues( out generatorsOrDefault, engine );
            var beforeGenerators = generatorsOrDefault?.ToList();
            Boolean beforeGeneratorsExist = beforeGenerators?.Any() ?? false;

            foreach ( var packageAlertConfiguration in packageAlertConfigurations ) {

               var packageId = packageAlertConfiguration.PackageId;
               foreach ( MessageMetaData metaData in packageAlertConfiguration.GetConfigurations() ) {

                  // The non-short-circuit & evaluates both sides, but beforeGenerators is only
                  // used inside the block, where it is known to be non-null.
                  if ( metaData.Before.IsNotNullOrWhiteSpace() & beforeGeneratorsExist ) {

                     List<Lazy<IBeforeActionMessageGenerator, IMessageGeneratorMetaData>> compatibleGenerators =
                        beforeGenerators.Where(
                           g => g.Metadata.IsCompatibleMessageGenerator(
                              metaData ) ).ToList();

                     foreach (var generator in compatibleGenerators ) {

                        // Each match is cloned, so every package and metadata pair gets its own
                        // instance and SetMessageConfiguration does not change the shared imported
                        // one.
                        IBeforeActionMessageGenerator beforeActionMessageGenerator = (IBeforeActionMessageGenerator)((ICloneable)generator.Value).Clone();
                        beforeActionMessageGenerator.SetMessageConfiguration( packageId, metaData );
                        yield return beforeActionMessageGenerator;
                     }

                     // This error is logged only after the caller has enumerated past the yielded
                     // clones for this entry.
                     if (!compatibleGenerators.Any()) {
                        engine.LogError( $"{nameof(MessageGeneratorFactory)}: could not found compatible message generator with type {metaData.Type} for package [{packageId}]" );
                     }
                  }

               }
            }
         }

        /// <summary>
        /// Types match case-insensitively with ordinal rules, so "Setup" and "SETUP" select the
        /// same generator.
        /// </summary>
        private static Boolean IsCompatibleMessageGenerator( this IMessageGeneratorMetaData generatorMetaData, IMessageGeneratorMetaData messageMetaData ) {
           return StringComparer.OrdinalIgnoreCase.Equals( generatorMetaData.Type, messageMetaData.Type );
        }
    }
}
