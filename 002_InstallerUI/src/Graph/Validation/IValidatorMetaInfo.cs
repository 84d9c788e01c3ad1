// ReSharper disable UnusedMemberInSuper.Global
namespace InstallerUI.Graph.Validation
{
    public interface IValidatorMetaInfo
    {
        /// <summary>
        /// A byte, so values range from 0 to 255; the ValidationOrderPriority values fit.
        /// </summary>
        byte OrderPriority { get; }
    }
}
