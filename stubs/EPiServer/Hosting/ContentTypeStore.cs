/*
 * Stands in for the host CMS: its content types, kept in memory. They are built from the site's
 * typed models (classes marked [ContentType] in the loaded assemblies, each public read-write
 * property a property definition) beside the host's own system types. A save runs the registered
 * IValidate<ContentType> validators first and is refused on an error. Later saves and deletes evict
 * the content types' cache master key, are logged as activities and are sent to every registered
 * IEventSubscriber of the content-type events.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.DataAbstraction.Events;
using EPiServer.DataAnnotations;
using EPiServer.Framework.Cache;
using EPiServer.SpecializedProperties;
using EPiServer.Validation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.DataAnnotations
{
    /// <summary>Marks a site's model class as a content type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentTypeAttribute : Attribute
    {
        /// <summary>
        /// The stub's ContentTypeAttribute has only GUID, DisplayName and Description, while the
        /// EPiServer attribute also has settings such as GroupName, Order and AvailableInEditMode.
        /// </summary>
        public string? GUID { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
    }
}

namespace EPiServer.Hosting
{
    public sealed class ContentTypeStore : IContentTypeRepository
    {
        internal static readonly (Type Clr, Type Property, PropertyDataType Data)[] PropertyTypes =
        [
            (typeof(string), typeof(PropertyString), PropertyDataType.String),
            (typeof(XhtmlString), typeof(PropertyXhtmlString), PropertyDataType.LongString),
            (typeof(ContentArea), typeof(PropertyContentArea), PropertyDataType.LongString),
            (typeof(ContentReference), typeof(PropertyContentReference), PropertyDataType.ContentReference),
            (typeof(LinkItemCollection), typeof(PropertyLinkCollection), PropertyDataType.LinkCollection),
            (typeof(LinkItem), typeof(PropertyLinkItem), PropertyDataType.Json),
            (typeof(Url), typeof(PropertyUrl), PropertyDataType.String),
            (typeof(int), typeof(PropertyNumber), PropertyDataType.Number),
            (typeof(double), typeof(PropertyFloatNumber), PropertyDataType.FloatNumber),
            (typeof(bool), typeof(PropertyBoolean), PropertyDataType.Boolean),
            (typeof(DateTime), typeof(PropertyDate), PropertyDataType.Date),
            (typeof(CategoryList), typeof(PropertyCategory), PropertyDataType.Category),
            (typeof(IList<ContentReference>), typeof(PropertyContentReferenceList), PropertyDataType.Json),
            (typeof(IList<string>), typeof(PropertyStringList), PropertyDataType.Json),
            (typeof(IList<int>), typeof(PropertyIntegerList), PropertyDataType.Json),
            (typeof(IList<double>), typeof(PropertyDoubleList), PropertyDataType.Json),
            (typeof(IList<DateTime>), typeof(PropertyDateList), PropertyDataType.Json),
        ];

        private readonly List<ContentType> _types = [];
        /// <summary>The cache master key of everything built from the content types: removed on each save and delete.</summary>
        public const string MasterCacheKey = "EP:MasterContentType";

        private readonly IServiceProvider _services;
        private readonly ActivityLog _activities;
        private int _lastPropertyId;

        public ContentTypeStore(IServiceProvider services, ActivityLog activities)
        {
            _services = services;
            _activities = activities;
            Add(new ContentType { Name = "SysRoot", GUID = new("3fa7d9e7-877b-11d3-827c-00a024cacfcb"), Base = ContentTypeBase.Page, ModelType = typeof(PageData) });
            Add(new ContentType { Name = "SysRecycleBin", GUID = new("4eea90cd-4210-4115-a399-6d6915554e10"), Base = ContentTypeBase.Page });
            Add(new ContentType { Name = "SysContentFolder", GUID = new("52f8d1e9-6d87-4db6-a465-41890289fb78"), Base = ContentTypeBase.Folder, ModelType = typeof(ContentFolder) });
            Add(new ContentType { Name = "SysContentAssetFolder", GUID = new("e9ab78a3-1bbf-48ef-a8d4-1c1f98e80d91"), Base = ContentTypeBase.Folder, ModelType = typeof(ContentAssetFolder) });
            var models = CmsStandInServiceCollectionExtensions.SiteAssemblies()
                .SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(ContentTypeAttribute))).ToList();
            foreach (var model in models)
            {
                var attribute = model.GetCustomAttribute<ContentTypeAttribute>()!;
                // Page types are PageType instances, as the host loads them.
                var type = BaseOf(model) == ContentTypeBase.Page ? new PageType() : new ContentType();
                (type.Name, type.DisplayName, type.ModelType, type.Description, type.Base) = (model.Name, attribute.DisplayName, model, attribute.Description, BaseOf(model));
                type.GUID = Guid.TryParse(attribute.GUID, out var guid) ? guid : Guid.NewGuid();
                Add(type);
            }

            foreach (var type in _types.Where(t => t.ModelType is not null && models.Contains(t.ModelType)))
            {
                type.PropertyDefinitions = type.ModelType!.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.DeclaringType!.Assembly != typeof(IContent).Assembly)
                    .Select(Define).OfType<PropertyDefinition>().ToList();
            }
        }

        public ContentType? Load(int id) => Find(t => t.ID == id);
        public ContentType? Load(Guid guid) => Find(t => t.GUID == guid);
        public ContentType? Load(string name) => Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public ContentType? Load(Type modelType) => Find(t => t.ModelType == modelType);

        public IEnumerable<ContentType> List()
        {
            lock (_types) return _types.ToList();
        }

        /// <summary>Adds or replaces a type; tells the event subscribers and logs the change.</summary>
        public async Task SaveAsync(ContentType contentType, CancellationToken cancellationToken = default)
        {
            var errors = _services.GetServices<IValidate<ContentType>>().SelectMany(v => v.Validate(contentType))
                .Where(e => e.Severity == ValidationErrorSeverity.Error).Select(e => e.ErrorMessage).ToList();
            if (errors.Count > 0) throw new EPiServerException(string.Join(" ", errors));

            var previous = Load(contentType.ID);
            foreach (var definition in contentType.PropertyDefinitions.Where(d => d.ID == 0))
            {
                definition.ID = Interlocked.Increment(ref _lastPropertyId);
            }

            var change = previous is null || previous.PropertyDefinitions.Count != contentType.PropertyDefinitions.Count
                || previous.PropertyDefinitions.Any(d => !contentType.PropertyDefinitions.Any(n => n.Name == d.Name && n.Type.DefinitionType == d.Type.DefinitionType))
                ? VersionComponent.Major : VersionComponent.Minor;
            lock (_types)
            {
                _types.Remove(previous!);
            }

            Add(contentType);
            _services.GetRequiredService<ISynchronizedObjectInstanceCache>().Remove(MasterCacheKey);
            _activities.Add(new ContentTypeSavedActivity { Name = contentType.Name, Action = (int)ContentTypeAction.Saved, Change = change });
            await _services.PublishAsync(new ContentTypeBatchSavedEvent([new ContentTypeSavedEvent(contentType, previous is null, change)]), cancellationToken);
        }

        public async Task DeleteAsync(ContentType contentType, CancellationToken cancellationToken = default)
        {
            lock (_types)
            {
                _types.Remove(contentType);
            }

            _services.GetRequiredService<ISynchronizedObjectInstanceCache>().Remove(MasterCacheKey);
            _activities.Add(new ContentTypeActivity { Name = contentType.Name, Action = (int)ContentTypeAction.Deleted });
            await _services.PublishAsync(new ContentTypeDeletedEvent(), cancellationToken);
        }

        /// <summary>A property definition for a value of the given CLR type; null for a type no property class holds.</summary>
        public PropertyDefinition? Define(string name, Type clrType, bool required = false)
        {
            clrType = Nullable.GetUnderlyingType(clrType) ?? clrType;
            var known = PropertyTypes.FirstOrDefault(p => p.Clr == clrType);
            var type = known.Property is not null
                ? new PropertyDefinitionType { Name = known.Property.Name, DataType = known.Data, DefinitionType = known.Property }
                : typeof(BlockData).IsAssignableFrom(clrType)
                    ? new PropertyDefinitionType { Name = "Block", DataType = PropertyDataType.Block, DefinitionType = typeof(PropertyBlock<>).MakeGenericType(clrType) }
                    : null;
            return type is null ? null : new PropertyDefinition
            {
                ID = Interlocked.Increment(ref _lastPropertyId), Name = name, Type = type, Required = required,
                ItemTypeReference = type.DataType == PropertyDataType.Block ? Load(clrType) : null,
            };
        }

        /// <summary>A property definition for a value of the CLR type of that name (String, XhtmlString, ContentArea, Int32, ...).</summary>
        public PropertyDefinition? Define(string name, string clrTypeName)
            => PropertyTypes.FirstOrDefault(p => p.Clr.Name == clrTypeName).Clr is { } clr ? Define(name, clr) : null;

        private PropertyDefinition? Define(PropertyInfo property)
            => Define(property.Name, property.PropertyType, property.IsDefined(typeof(RequiredAttribute)));

        private static ContentTypeBase BaseOf(Type model)
            => typeof(ImageData).IsAssignableFrom(model) ? ContentTypeBase.Image
                : typeof(VideoData).IsAssignableFrom(model) ? ContentTypeBase.Video
                : typeof(MediaData).IsAssignableFrom(model) ? ContentTypeBase.Media
                : typeof(BlockData).IsAssignableFrom(model) ? ContentTypeBase.Block
                : typeof(ContentFolder).IsAssignableFrom(model) ? ContentTypeBase.Folder
                : ContentTypeBase.Page;

        private void Add(ContentType contentType)
        {
            lock (_types)
            {
                if (contentType.ID == 0) contentType.ID = _types.Select(t => t.ID).DefaultIfEmpty().Max() + 1;
                _types.Add(contentType);
            }
        }

        private ContentType? Find(Func<ContentType, bool> match)
        {
            lock (_types) return _types.FirstOrDefault(match);
        }
    }

    /// <summary>The property definitions of the stored types, the property classes by kind, and the item properties of list properties.</summary>
    public sealed class PropertyDefinitions(ContentTypeStore types) : IPropertyDefinitionRepository, IPropertyDefinitionTypeRepository, IPropertyDataFactory
    {
        public PropertyDefinition? Load(int id) => types.List().SelectMany(t => t.PropertyDefinitions).FirstOrDefault(d => d.ID == id);

        public PropertyDefinitionType? Load(PropertyDataType dataType) => Type(p => p.Data == dataType);

        public PropertyDefinitionType? Load(Type definitionType) => Type(p => p.Property == definitionType);

        /// <summary>A property for one item of a list property: of the list's element type, or of its block type.</summary>
        public PropertyData CreateItemProperty(PropertyDefinition definition)
        {
            var list = definition.Type.DefinitionType;
            while (list.BaseType is { } baseType && !(list.IsGenericType && list.GetGenericTypeDefinition() == typeof(PropertyList<>))) list = baseType;
            var item = list.IsGenericType ? list.GetGenericArguments()[0] : definition.ItemTypeReference?.ModelType ?? typeof(BlockData);
            var property = (PropertyData)Activator.CreateInstance(types.Define(definition.Name, item)?.Type.DefinitionType ?? typeof(PropertyJson))!;
            property.Name = definition.Name;
            return property;
        }

        private static PropertyDefinitionType? Type(Func<(Type Clr, Type Property, PropertyDataType Data), bool> match)
            => ContentTypeStore.PropertyTypes.Where(match).Select(p => new PropertyDefinitionType { Name = p.Property.Name, DataType = p.Data, DefinitionType = p.Property }).FirstOrDefault();
    }
}
