namespace WindowsInstaller
{
    /// <summary>
    /// The Win32 error codes the msi library returns (winerror.h); only the ones the code meets.
    /// </summary>
    internal enum MsiError
    {
        NoError = 0,
        InvalidHandle = 6,
        InvalidParameter = 87,
        NoData = 232,
        MoreData = 234,
        NoMoreItems = 259,
        BadQuerySyntax = 1615,
        FunctionFailed = 1627,
        CreateFailed = 1631
    }
}
