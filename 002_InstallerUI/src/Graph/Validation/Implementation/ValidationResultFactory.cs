/*
 * Creates immutable validation results. The three factory methods differ only in the status they
 * set: None, Error or Success.
 */
namespace InstallerUI.Graph.Validation.Implementation
{
    static class ValidationResultFactory
    {
        public static IValidationResult CreateEmpty(IValidationData data, string message = null)
        {
            return new ValidationResult(ValidationStatus.None, message, data);
        }

        public static IValidationResult CreateError(IValidationData data, string message = null)
        {
            return new ValidationResult(ValidationStatus.Error, message, data);
        }

        public static IValidationResult CreateSuccess(IValidationData data, string message = null)
        {
            return new ValidationResult(ValidationStatus.Success, message, data);
        }

        private sealed class ValidationResult : IValidationResult
        {
            /// <summary>
            /// ValidationType keeps the data object that produced the result. FreeSpaceValidator
            /// passes itself, so callers can read its computed properties from the result.
            /// </summary>
            public ValidationResult(ValidationStatus status, string message, IValidationData data)
            {
                Status = status;
                Message = message;
                ValidationType = data;
            }

            public ValidationStatus Status { get; }
            public string Message { get; }
            public IValidationData ValidationType { get; }
        }
    }
}
