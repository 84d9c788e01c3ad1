namespace InstallerAPI.Messaging
{
    /// <summary>
    /// A message generator for the moment before an engine action (detect, apply). Exports are
    /// cloned per package, so they implement <see cref="System.ICloneable"/> too.
    /// </summary>
    public interface IBeforeActionMessageGenerator : IMessageGenerator
    {
        void SetMessageConfiguration(string packageId, IMessageMetaData metaData);

        IMessageMetaData GetMessageConfiguration();
    }
}
