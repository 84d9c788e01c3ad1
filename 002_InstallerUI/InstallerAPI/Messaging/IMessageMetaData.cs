using InstallerAPI.Enumeration;

namespace InstallerAPI.Messaging
{
    /// <summary>
    /// Settings of a package alert: the generator type, the action it comes before and its severity.
    /// </summary>
    public interface IMessageMetaData
    {
        string Type { get; set; }

        string Before { get; set; }

        SeverityLevel Severity { get; set; }
    }
}
