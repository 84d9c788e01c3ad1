/*
 * Plain data holder that pairs a Type string with a list of strings F, with no behavior.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;

namespace InstallerUI.src.ConfigActions
{
    public class LocDefaultSetData
    {
        public string Type { get; set; }
        public List<string> F { get; set; } 
    }
}
