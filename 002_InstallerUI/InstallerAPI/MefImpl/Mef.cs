using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using InstallerAPI.Common;

namespace InstallerAPI.MefImpl
{
    /// <summary>
    /// The installer's MEF container, set by the start, and the ways the code takes parts from it.
    /// </summary>
    public static class Mef
    {
        /// <summary>
        /// The container the parts come from; null until the start sets it.
        /// </summary>
        public static CompositionContainer Container { get; set; }

        /// <summary>
        /// The exported value of T; null (default) when nothing exports it.
        /// </summary>
        public static T GetService<T>()
        {
            var container = Container;
            return container == null ? default(T) : container.GetExportedValueOrDefault<T>();
        }

        /// <summary>
        /// Takes the one exported value of T; false, with the reason logged, when it cannot.
        /// </summary>
        public static bool TryImportValue<T>(out T value, IEngineWrapper engine)
        {
            value = default(T);
            try
            {
                if (Container == null)
                {
                    engine?.LogError($"[{nameof(Mef)}.{nameof(TryImportValue)}]: no container to import {typeof(T).FullName} from.");
                    return false;
                }
                value = Container.GetExportedValue<T>();
                return true;
            }
            catch (Exception e) when (e is CompositionException || e is ImportCardinalityMismatchException || e is CompositionContractMismatchException)
            {
                engine?.LogError($"[{nameof(Mef)}.{nameof(TryImportValue)}]: failed to import {typeof(T).FullName}: {e}");
                return false;
            }
        }

        /// <summary>
        /// Takes all exports of T with their metadata, created when first used; false, with values
        /// null, when they cannot be taken.
        /// </summary>
        public static bool TryImportValues<T, TMetadata>(out IEnumerable<Lazy<T, TMetadata>> values, IEngineWrapper engine)
        {
            values = null;
            try
            {
                if (Container == null)
                {
                    engine?.LogError($"[{nameof(Mef)}.{nameof(TryImportValues)}]: no container to import {typeof(T).FullName} from.");
                    return false;
                }
                values = Container.GetExports<T, TMetadata>();
                return true;
            }
            catch (Exception e) when (e is CompositionException || e is InvalidOperationException)
            {
                engine?.LogError($"[{nameof(Mef)}.{nameof(TryImportValues)}]: failed to import {typeof(T).FullName}: {e}");
                return false;
            }
        }
    }
}
