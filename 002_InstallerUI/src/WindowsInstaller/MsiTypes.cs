/*
 * Windows Installer enumerations for database open modes, column info kinds and custom action type
 * bits.
 */
namespace WindowsInstaller
{
    internal enum MsiDbPersistMode
    {
        ReadOnly = 0,
        Transact = 1,
        Direct = 2,
        Create = 3,
        CreateDirect = 4,
        PatchFile = 16
    }
    internal enum MsiColInfoType
    {
        Names = 0,
        Types = 1
    }
    /// <summary>
    /// The low bits (0 to 7) pick the base type and 16, 32 and 48 pick the source; the remaining
    /// values are option bits added on top.
    /// </summary>
    internal enum MsiCustomActionType
    {
        BinaryData = 0,
        Dll = 1,
        Exe = 2,
        TextData = 3,
        JScript = 5,
        VBScript = 6,
        Install = 7,
        SourceFile = 16,
        Directory = 32,
        Property = 48,
        Continue = 64,
        Async = 128,
        FirstSequence = 256,
        OncePerProcess = 512,
        ClientRepeat = 768,
        InScript = 1024,
        /// <summary>
        /// Rollback shares 256 with FirstSequence and Commit shares 512 with OncePerProcess, and
        /// ClientRepeat is 256|512 = 768; which meaning applies depends on the InScript bit.
        /// </summary>
        Rollback = 256,
        Commit = 512,
        NoImpersonate = 2048,
        TSAware = 16384,
        Type64BitScript = 4096,
        HideTarget = 8192
    }
}
