/*
 * A single validation step that reads a container and returns one result.
 */
namespace InstallerUI.Graph.Validation
{
    public interface IValidator
    {
        IValidationResult Validate(IValidationDataContainer data);
    }
}
