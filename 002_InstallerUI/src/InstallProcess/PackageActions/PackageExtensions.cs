using System;
using System.Collections.Generic;
using System.Linq;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallProcess.PackageActions
{
    /// <summary>
    /// Helpers on packages and their ids.
    /// </summary>
    public static class PackageExtensions
    {
        /// <summary>
        /// The id without its architecture suffix, so both variants of a package share one key:
        /// "Core_x64" and "Core_x32" both give "Core".
        /// </summary>
        public static string GetTrimmedId(this string packageId)
        {
            return packageId.Replace("_x32", string.Empty).Replace("_x64", string.Empty);
        }

        /// <summary>
        /// True for the bundle's Visual C++ redistributable packages (ids in
        /// RedistInformation.PackageId, all starting "Vcredist").
        /// </summary>
        public static bool IsRedistPackage(this string packageId)
        {
            return packageId != null && packageId.StartsWith(RedistInformation.PackageId.Vs2008X86.Substring(0, "Vcredist".Length), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the action on every package of the list, in order.
        /// </summary>
        public static void ApplyAction(this List<Package> packages, Action<Package> action)
        {
            if (packages == null)
            {
                return;
            }
            foreach (var package in packages)
            {
                action(package);
            }
        }

        /// <summary>
        /// Assigns to the package with this id the actions that need no values (the check of its
        /// installer cache), to be applied before the engine applies and rolled back after.
        /// </summary>
        internal static void AssignDefaultActions(this List<Package> packages, string packageId)
        {
            var package = packages?.FirstOrDefault(p => StringComparer.InvariantCultureIgnoreCase.Equals(p.Id, packageId));
            if (package == null)
            {
                return;
            }
            PackageActionFlow.Flow.Add(AssignedActionKind.CheckCache, package);
        }

        /// <summary>
        /// Applies every action assigned to the package.
        /// </summary>
        internal static void ApplyAssignedActions(this Package package)
        {
            PackageActionFlow.Flow.Apply(package);
        }

        /// <summary>
        /// Undoes every action assigned to the package, the last applied first.
        /// </summary>
        internal static void RollBackAssignedActions(this Package package)
        {
            PackageActionFlow.Flow.RollBack(package);
        }
    }
}
