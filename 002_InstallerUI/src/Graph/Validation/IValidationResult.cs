/*
 * One validator's outcome: a status, a message and its IValidationData.
 */
namespace InstallerUI.Graph.Validation
{
    public interface IValidationResult
    {
        ValidationStatus Status { get; }

        string Message { get; }

        IValidationData ValidationType { get; }
    }
}
