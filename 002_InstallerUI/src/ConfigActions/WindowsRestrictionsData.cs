/*
 * Data shapes for Windows restrictions: an OS major version string, with "0" matching any, paired
 * with restrictions giving a Type, a package P and feature Ids F.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InstallerUI.ConfigActions
{
    public class Restriction
    {
        public const string ExcludeRestriction = "exclude";

        public string Type { get; set; }

        public string P { get; set; }

        public List<string> F { get; set; }
    }

    public class WindowsRestrictionsData
    {
        public string Version { get; set; }
        public List<Restriction> Restrictions { get; set; }
    }
}
