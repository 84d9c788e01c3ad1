namespace InstallerAPI.Messaging
{
    /// <summary>
    /// MEF metadata of an exported message generator: the alert type it serves.
    /// </summary>
    public interface IMessageGeneratorMetaData
    {
        string Type { get; }
    }
}
