using System.Collections.Generic;
using BurnEngine;
using InstallerAPI.Common;

namespace InstallerUI.Tests
{
    /// <summary>
    /// The project's engine wrapper over WiX's real Engine over the Burn stand-in, as Burn's host
    /// makes it; and texts that name their key.
    /// </summary>
    internal static class TestEngine
    {
        public static EngineWrapper Create(out StandInEngine burn)
        {
            burn = new StandInEngine();
            return new EngineWrapper(EngineFactory.Create(burn));
        }
    }

    internal sealed class KeyTexts : ILocalizedResourcesStorage
    {
        public string this[string key] => "text of " + key;
        public void LoadCultureResources(string culture) { }
        public ILocalizedInfo CurrentLanguageInfo => null;
        public ILocalizedInfo DefaultLanguageInfo => null;
    }
}
