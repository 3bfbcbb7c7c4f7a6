/*
 * Stands in for the host's API: EPiServer.Validation (validators the host runs on objects before
 * saving them, and the errors they give), EPiServer.Construction (creating property instances)
 * and EPiServer.DataAbstraction.RuntimeModel (events of the content type scan at start).
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Validation
{
    public enum ValidationErrorType
    {
        Unspecified,
        StorageValidation,
    }

    public enum ValidationErrorSeverity
    {
        Info,
        Error,
    }

    public class ValidationError
    {
        public string? PropertyName { get; set; }
        public ValidationErrorType ValidationType { get; set; }
        public ValidationErrorSeverity Severity { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }

    public interface IValidate<in T>
    {
        IEnumerable<ValidationError> Validate(T instance);
    }
}

namespace EPiServer.Construction
{
    public interface IPropertyDataFactory
    {
        /// <summary>A property holding one item of the (list) property defined.</summary>
        PropertyData CreateItemProperty(PropertyDefinition definition);
    }
}

namespace EPiServer.DataAbstraction.RuntimeModel
{
    public interface IContentTypeModelScannerEvents
    {
        /// <summary>Raised when the content types from code have been saved at start.</summary>
        event EventHandler SynchronizationCompleted;
    }
}
