/*
 * Holds one alert entry's type, Before value and severity, and serves both as message metadata and
 * as generator metadata for type matching.
 */
namespace InstallerUI.ModalWindows.Messaging
{
   using InstallerAPI.Enumeration;
   using InstallerAPI.Messaging;

   internal sealed class MessageMetaData: IMessageMetaData, IMessageGeneratorMetaData
   {
      public string Type { get; set; }

      public string Before { get; set; }

      public SeverityLevel Severity { get; set; }
   }
}
