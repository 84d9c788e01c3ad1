// Stand-in for Burn's host: makes WiX's real Engine over an IBootstrapperEngine the way the host
// does. Engine's constructor is internal, so it is called through reflection.
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnEngine
{
    public static class EngineFactory
    {
        public static Engine Create(IBootstrapperEngine engine)
        {
            return (Engine)typeof(Engine).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(IBootstrapperEngine) }, null).Invoke(new object[] { engine });
        }
    }
}
