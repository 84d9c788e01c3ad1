using System.Collections.Generic;
using System.Security.AccessControl;

namespace InstallerExtractor
{
    /// <summary>
    /// Two rules are equal when they grant the same rights to the same identity, with the same
    /// inheritance, propagation and access type.
    /// </summary>
    internal sealed class FileSystemAccessRuleComparer : IEqualityComparer<AuthorizationRule>
    {
        public bool Equals(AuthorizationRule x, AuthorizationRule y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            var xRule = x as FileSystemAccessRule;
            var yRule = y as FileSystemAccessRule;
            return x.IdentityReference == y.IdentityReference
                && xRule?.FileSystemRights == yRule?.FileSystemRights
                && x.InheritanceFlags == y.InheritanceFlags
                && x.PropagationFlags == y.PropagationFlags
                && xRule?.AccessControlType == yRule?.AccessControlType;
        }

        public int GetHashCode(AuthorizationRule obj) => obj.IdentityReference.GetHashCode();
    }
}
