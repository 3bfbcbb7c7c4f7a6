/*
 * Validation hook that runs when a content type is saved. It rejects a name found in
 * PropertyTypes.ReservedPropertyTypes, ignoring letter case. The check applies only to a new type
 * or a rename, so an existing type that already has a reserved name can still be saved unchanged.
 * The error text is localized, with built-in fallback text.
 */
using System.Globalization;
using EPiServer.Framework.Localization;
using EPiServer.DataAbstraction;
using EPiServer.Validation;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal class ContentTypeValidator : IValidate<ContentType>
{
    private readonly LocalizationService _localizationService;
    private readonly IContentTypeRepository _contentTypeRepository;

    /// <summary>
    /// Creates a validator instance for content type.
    /// </summary>
    /// <param name="localizationService">The localization service.</param>
    /// <param name="contentTypeRepository">The content type repository used to load previous version of the content type.</param>
    public ContentTypeValidator(LocalizationService localizationService, IContentTypeRepository contentTypeRepository)
    {
        _contentTypeRepository = contentTypeRepository;
        _localizationService = localizationService;
    }

    /// <summary>
    /// Validates reserved words in content types.
    /// </summary>
    public IEnumerable<ValidationError> Validate(ContentType instance)
    {
        // The comparison ignores case, so a name that differs from a reserved entry only in
        // capitals is still caught.
        if (PropertyTypes.ReservedPropertyTypes.Contains(instance.Name, StringComparer.OrdinalIgnoreCase))
        {
            // IsNew short-circuits the test, so the repository is loaded only for existing types.
            if (instance.IsNew || ExistingHasChangedName(instance))
            {
                // Because the method yields lazily, the repository lookup runs only when the
                // caller enumerates the errors.
                yield return new ValidationError()
                {
                    PropertyName = nameof(ContentType.Name),
                    ValidationType = ValidationErrorType.StorageValidation,
                    Severity = ValidationErrorSeverity.Error,
                    ErrorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                        _localizationService.GetString("/admin/editpagetypesettings/saveerrorreservedname", "Name '{0}' is a reserved name for ContentType."),
                        instance.Name
                    )
                };
            }
        }
    }

    /// <summary>
    /// Loads the stored version by ID and compares names, ignoring case, so a rename that changes
    /// only capitals is not counted as a change.
    /// </summary>
    private bool ExistingHasChangedName(ContentType instance)
    {
        var currentContentType = _contentTypeRepository.Load(instance.ID);
        // If Load gives null, the stored name is null, Equals returns false, and the type is
        // treated as renamed, so the error is reported.
        return !string.Equals(instance.Name, currentContentType?.Name, StringComparison.OrdinalIgnoreCase);
    }
}
