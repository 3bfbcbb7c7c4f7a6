/*
 * Stands in for the host CMS: its content storage, kept in memory. Content lives in a tree under
 * the root (beside the recycle bin and the asset roots); each save makes or updates a version of
 * one language; saving, publishing, moving, deleting and language changes raise the IContentEvents
 * and are logged as activities. Content is handed out as copies whose property collection mirrors
 * the typed model's properties, as the host's content proxies do. Pages can be converted to another
 * page type (raising PagesConverted), and a draft can be made the common draft of its language.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Enterprise;
using EPiServer.Enterprise.Transfer;
using EPiServer.Security;
using EPiServer.SpecializedProperties;
using EPiServer.Web;

namespace EPiServer.Hosting;

/// <summary>
/// Keeps each item as a node in one dictionary keyed by content ID, and each node holds its stored
/// versions. Writers change nodes under a lock on that dictionary and raise the matching before and
/// after events outside the lock. Readers choose a version with Pick and hand it out through Read
/// and Copy, which add the node's parent, its languages and whether it sits in the recycle bin.
/// Version lists, common drafts and reference searches are worked out from the stored versions on
/// each call rather than kept separately.
/// </summary>
public sealed class ContentStore : IContentRepository, IContentVersionRepository, IPermanentLinkMapper, IContentEvents, IContentModelUsage,
    IContentProviderManager, IPublishedStateAssessor, IContentSecurityEvents, IDataImportEvents
{
    public static readonly Guid RootGuid = new("43f936c99b234ea397b261c538ad07c9");
    public static readonly Guid WasteBasketGuid = new("2f40ba47f4fc47aea2440b909d4cf988");
    public static readonly Guid GlobalAssetsGuid = new("e56f85d0e8334e02976a2d11fe4d598c");
    public static readonly Guid ContentAssetsGuid = new("99d5752961f247c080c0f91eca6af1ac");
    public const int RootId = 1, WasteBasketId = 2, GlobalAssetsId = 3, ContentAssetsId = 4;

    private sealed class Node(int id, Guid guid, int parentId, string master)
    {
        public readonly int Id = id;
        public readonly Guid Guid = guid;
        public readonly string Master = master;
        public readonly List<IContent> Versions = [];
        /// <summary>The WorkID an editor made the common draft, by language, until that language is published again; else the newest version that is not previously published.</summary>
        public readonly Dictionary<string, int> CommonDrafts = [];
        public int ParentId = parentId;
    }

    private readonly Dictionary<int, Node> _nodes = [];
    private readonly ContentTypeStore _types;
    private readonly ActivityLog _activities;
    private readonly IPrincipalAccessor _principalAccessor;
    private readonly ILanguageBranchRepository _languages;
    private int _lastWorkId;

    public ContentStore(ContentTypeStore types, ActivityLog activities, IPrincipalAccessor principalAccessor, ILanguageBranchRepository languages)
    {
        (_types, _activities, _principalAccessor, _languages) = (types, activities, principalAccessor, languages);
        AddSystem(RootId, RootGuid, 0, "SysRoot", "Root");
        AddSystem(WasteBasketId, WasteBasketGuid, RootId, "SysRecycleBin", "Recycle Bin");
        AddSystem(GlobalAssetsId, GlobalAssetsGuid, RootId, "SysContentFolder", "For All Sites");
        AddSystem(ContentAssetsId, ContentAssetsGuid, RootId, "SysContentFolder", "For This Page");
    }

    public event EventHandler<ContentEventArgs>? CreatingContent, CreatedContent, CreatingContentLanguage, CreatedContentLanguage,
        DeletingContentLanguage, DeletedContentLanguage, SavedContent, CheckedOutContent, CheckedInContent, RequestedApproval,
        RejectedContent, PublishingContent, PublishedContent, DeletingContentVersion, DeletedContentVersion, MovedContent;
    public event EventHandler<DeleteContentEventArgs>? DeletingContent, DeletedContent;
    public event EventHandler<ContentSecurityEventArg>? ContentSecuritySaved;
    public event ImportingEventHandler? Completed;

    /// <summary>The one content provider: this store, serving the references without a provider name.</summary>
    public ContentProviderMap ProviderMap => new([new Provider(this)]);

    private string DefaultLanguage => _languages.ListEnabled().First().LanguageID;

    /// <summary>A new, unsaved item of the type under the parent, its properties empty.</summary>
    public IContent CreateDefault(ContentType type, ContentReference parentLink, CultureInfo? language = null)
    {
        // The new item's property values stay empty here, unlike the host's GetDefault, which also
        // fills in the default values set for the content type's properties.
        var model = type.ModelType ?? (type.Base == ContentTypeBase.Block ? typeof(BlockData) : type.Base == ContentTypeBase.Image ? typeof(ImageData)
            : type.Base == ContentTypeBase.Media ? typeof(MediaData) : type.Base == ContentTypeBase.Folder ? typeof(ContentFolder) : typeof(PageData));
        var content = (IContent)Activator.CreateInstance(SharedBlocks.ContentTypeOf(model))!;
        (content.ContentTypeID, content.ParentLink, content.ContentLink, content.Name) = (type.ID, parentLink, ContentReference.EmptyReference, string.Empty);
        if (content is ILocalizable localizable) localizable.Language = language ?? CultureInfo.GetCultureInfo(DefaultLanguage);
        return Copy(content);
    }

    /// <summary>Saves the content as a new version (or over its draft) with the given status, raising the events of that change.</summary>
    public ContentReference Save(IContent content, VersionStatus status)
    {
        // This stub checks no access rights in Save, Move or Delete, unlike the host's repository
        // methods, which take an AccessLevel and throw when the current user lacks it.
        var language = content is ILocale { Language.Name.Length: > 0 } locale ? locale.Language.Name : DefaultLanguage;
        var snapshot = Copy(content);
        Node node;
        IContent? previous;
        bool isNew, newLanguage;
        lock (_nodes)
        {
            isNew = !_nodes.TryGetValue(content.ContentLink.ID, out node!);
            if (isNew)
            {
                node = new Node(_nodes.Keys.Max() + 1, content.ContentGuid == Guid.Empty ? Guid.NewGuid() : content.ContentGuid, content.ParentLink.ID, language);
            }

            previous = node.Versions.FirstOrDefault(v => content.ContentLink.WorkID != 0 && v.ContentLink.WorkID == content.ContentLink.WorkID && LanguageOf(v) == language);
            newLanguage = !isNew && node.Versions.All(v => LanguageOf(v) != language);
            snapshot.ContentLink = new(node.Id, StatusOf(previous) is VersionStatus.Published or VersionStatus.PreviouslyPublished or VersionStatus.NotCreated
                ? ++_lastWorkId : previous!.ContentLink.WorkID);
        }

        var now = DateTime.Now;
        var user = _principalAccessor.Principal?.Identity?.Name ?? string.Empty;
        var first = node.Versions.FirstOrDefault() as IChangeTrackable;
        (snapshot.ContentGuid, snapshot.ParentLink) = (node.Guid, new ContentReference(node.ParentId));
        if (snapshot.ContentTypeID == 0) snapshot.ContentTypeID = _types.Load(SharedBlocks.ModelOf(content.GetType()))?.ID ?? 0;
        if (snapshot is ILocalizable localizable) localizable.Language = CultureInfo.GetCultureInfo(language);
        if (snapshot is IRoutable routable && string.IsNullOrEmpty(routable.RouteSegment))
        {
            routable.RouteSegment = snapshot is IContentMedia ? snapshot.Name : Regex.Replace(snapshot.Name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        }

        if (snapshot is IChangeTrackable tracked)
        {
            (tracked.Saved, tracked.Changed, tracked.ChangedBy) = (now, now, user);
            (tracked.Created, tracked.CreatedBy) = first is null ? (now, user) : (first.Created, first.CreatedBy);
        }

        foreach (var item in snapshot.Property.Select(p => p.Value).OfType<ContentArea>().SelectMany(a => a.Items).Where(i => i.ContentGuid == Guid.Empty))
        {
            item.ContentGuid = Find(item.ContentLink)?.Guid ?? Guid.Empty;
        }

        if (snapshot is IVersionable versionable)
        {
            versionable.Status = status;
            if (status == VersionStatus.Published) versionable.StartPublish ??= now;
        }

        var link = snapshot.ContentLink;
        // One save hands the same args to each of its events, the creating ones included.
        var saveArgs = new SaveContentEventArgs(link, snapshot, new StatusTransition(StatusOf(previous), status));
        Raise(isNew ? CreatingContent : newLanguage ? CreatingContentLanguage : null, saveArgs);
        Raise(status == VersionStatus.Published ? PublishingContent : null, saveArgs);
        lock (_nodes)
        {
            _nodes[node.Id] = node;
            node.Versions.RemoveAll(v => v.ContentLink.WorkID == link.WorkID);
            if (status == VersionStatus.Published) node.CommonDrafts.Remove(language);
            foreach (var published in node.Versions.OfType<IVersionable>().Where(v => status == VersionStatus.Published
                && v.Status == VersionStatus.Published && LanguageOf((IContent)v) == language))
            {
                published.Status = VersionStatus.PreviouslyPublished;
            }

            node.Versions.Add(snapshot);
            _activities.Add(Activity(status == VersionStatus.Published ? new ContentPublishActivity { PreviousStatus = StatusOf(previous) } : new ContentActivity(), snapshot,
                status == VersionStatus.Published ? ContentActionType.Published : status == VersionStatus.Rejected ? ContentActionType.Rejected : ContentActionType.Saved));
        }

        Raise(isNew ? CreatedContent : newLanguage ? CreatedContentLanguage : null, saveArgs);
        Raise(status switch
        {
            VersionStatus.Published => PublishedContent,
            VersionStatus.CheckedIn => CheckedInContent,
            VersionStatus.AwaitingApproval => RequestedApproval,
            VersionStatus.Rejected => RejectedContent,
            _ => CheckedOutContent,
        }, saveArgs);
        Raise(SavedContent, saveArgs);
        return link;
    }

    /// <summary>Moves the content (and its descendants) under another parent; to ContentReference.WasteBasket for the recycle bin.</summary>
    public void Move(ContentReference contentLink, ContentReference destination)
    {
        var (node, content) = Current(contentLink);
        var descendants = GetDescendents(contentLink).ToList();
        lock (_nodes)
        {
            node.ParentId = _nodes.ContainsKey(destination.ID) && destination.ID != node.Id && descendants.All(d => d.ID != destination.ID)
                ? destination.ID : throw new EPiServerException($"Cannot move {contentLink} to {destination}.");
            _activities.Add(Activity(new ContentMoveActivity { NewParent = destination.ToReferenceWithoutVersion() }, content, ContentActionType.Moved));
        }

        Raise(MovedContent, new MoveContentEventArgs(new ContentReference(node.Id), Current(contentLink).Content, destination) { Descendents = descendants });
    }

    /// <summary>Deletes the content and its descendants for good.</summary>
    public void Delete(ContentReference contentLink)
    {
        // This stub deletes content even when other content still references it, unlike the host,
        // which refuses such a delete unless it is forced.
        var (node, content) = Current(contentLink);
        var args = new DeleteContentEventArgs(new ContentReference(node.Id), content) { DeletedDescendents = GetDescendents(contentLink).ToList() };
        Raise(DeletingContent, args);
        lock (_nodes)
        {
            var deleted = args.DeletedDescendents.Select(d => _nodes[d.ID]).Append(node).ToList();
            deleted.ForEach(n => _nodes.Remove(n.Id));
            _activities.Add(Activity(new ContentDeletedItemsActivity { DeletedIdentities = deleted.Select(n => n.Guid).ToList() }, content, ContentActionType.Deleted));
        }

        Raise(DeletedContent, args);
    }

    /// <summary>Deletes all versions of one language of the content (not of its master language).</summary>
    public void DeleteLanguageBranch(ContentReference contentLink, string language)
    {
        var (node, _) = Current(contentLink);
        var content = Pick(node, ContentReference.EmptyReference, Strict(language)) is { } version && language != node.Master
            ? Read(node, version) : throw new EPiServerException($"No deletable language '{language}' on {contentLink}.");
        var args = new ContentLanguageEventArgs(content.ContentLink, content, CultureInfo.GetCultureInfo(language));
        Raise(DeletingContentLanguage, args);
        lock (_nodes)
        {
            node.Versions.RemoveAll(v => LanguageOf(v) == language);
            _activities.Add(Activity(new ContentDeleteLanguageActivity(), content, ContentActionType.Deleted));
        }

        Raise(DeletedContentLanguage, args);
    }

    /// <summary>Deletes one version that is not the published one.</summary>
    public void DeleteVersion(ContentReference versionLink)
    {
        var (node, content) = Current(versionLink);
        if (versionLink.WorkID == 0 || StatusOf(content) == VersionStatus.Published) throw new EPiServerException($"{versionLink} is no deletable version.");
        var args = new ContentEventArgs(versionLink, content);
        Raise(DeletingContentVersion, args);
        lock (_nodes)
        {
            node.Versions.RemoveAll(v => v.ContentLink.WorkID == versionLink.WorkID);
            _activities.Add(Activity(new ContentDeleteVersionActivity(), content, ContentActionType.Deleted));
        }

        Raise(DeletedContentVersion, args);
    }

    /// <summary>Replaces the access rights of the content (all its versions), raising ContentSecuritySaved.</summary>
    public void SaveSecurity(ContentReference contentLink, IEnumerable<AccessControlEntry> entries)
    {
        var (node, content) = Current(contentLink);
        var previous = (content as IContentSecurable)?.GetContentSecurityDescriptor() ?? new ContentSecurityDescriptor();
        var descriptor = new ContentSecurityDescriptor { Entries = entries.ToList() };
        lock (_nodes)
        {
            node.Versions.OfType<ContentItemData>().ToList().ForEach(v => v.SecurityDescriptor = descriptor);
            _activities.Add(new ContentSecurityActivity { ContentGuid = node.Guid, Entries = descriptor.Entries, PreviousEntries = previous.Entries });
        }

        Raise(ContentSecuritySaved, new ContentSecurityEventArg(new ContentReference(node.Id), descriptor) { PreviousContentSecurityDescriptor = previous });
    }

    /// <summary>
    /// Converts every version of the page, and with <paramref name="recursive"/> of its descendants
    /// of the same type, to the page type (property values carried over by name), then raises PagesConverted.
    /// </summary>
    public void ConvertPages(ContentReference pageLink, PageType toPageType, bool recursive)
    {
        var (node, page) = Current(pageLink);
        var converted = (recursive ? GetDescendents(pageLink) : []).Select(Current).Where(d => d.Content.ContentTypeID == page.ContentTypeID)
            .Select(d => d.Node).Prepend(node).ToList();
        lock (_nodes)
        {
            foreach (var item in converted)
            {
                for (var i = 0; i < item.Versions.Count; i++)
                {
                    var version = item.Versions[i];
                    var target = (IContent)Activator.CreateInstance(toPageType.ModelType ?? typeof(PageData))!;
                    foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
                    {
                        if (version.GetType().GetProperty(property.Name) is { CanRead: true } from && property.PropertyType.IsAssignableFrom(from.PropertyType))
                            property.SetValue(target, from.GetValue(version));
                    }

                    foreach (var data in version.Property) target.Property.Add(data);
                    target.ContentTypeID = toPageType.ID;
                    item.Versions[i] = Copy(target);
                }
            }
        }

        PageTypeConverter.OnPagesConverted(this, new ConvertedPageEventArgs(new ContentReference(node.Id), toPageType, recursive));
    }

    /// <summary>Makes the version the common draft of its language; answers the version that was the common draft before.</summary>
    public ContentReference SetCommonDraft(ContentReference versionLink)
    {
        var (node, content) = Current(versionLink);
        var former = LoadCommonDraft(versionLink, LanguageOf(content), (content as IVersionable)?.Variation)?.ContentLink ?? ContentReference.EmptyReference;
        lock (_nodes) node.CommonDrafts[LanguageOf(content)] = content.ContentLink.WorkID;
        return former;
    }

    /// <summary>Tells the import subscribers that an import brought in the given content (package GUID to saved GUID) and types.</summary>
    public void ImportCompleted(ITransferContext transferContext) => Completed?.Invoke(transferContext, new DataImporterContextEventArgs());

    public IEnumerable<ContentUsage> ListContentOfContentType(ContentType contentType)
    {
        lock (_nodes) return _nodes.Values.SelectMany(n => n.Versions).Where(v => v.ContentTypeID == contentType.ID).Select(v => new ContentUsage { ContentLink = v.ContentLink }).ToList();
    }

    public bool IsPublished(IContent content, PublishedStateCondition condition)
        => StatusOf(content) == VersionStatus.Published && !content.IsDeleted && (content is not IVersionable versionable
            || ((condition.HasFlag(PublishedStateCondition.IgnoreStartPublish) || versionable.StartPublish is not { } start || start <= DateTime.Now)
                && (condition.HasFlag(PublishedStateCondition.IgnoreStopPublish) || versionable.StopPublish is not { } stop || stop > DateTime.Now)));

    public T Get<T>(ContentReference contentLink) where T : IContentData
        => TryGet(contentLink, out T content) ? content : throw new EPiServerException($"Content {contentLink} not found.");
    public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData => TryGet(contentLink, (LoaderOptions?)null, out content);
    public bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData => TryGet(contentLink, Strict(language.Name), out content);
    public bool TryGet<T>(Guid contentGuid, out T content) where T : IContentData => TryGet(LinkOf(contentGuid), (LoaderOptions?)null, out content);
    public bool TryGet<T>(Guid contentGuid, CultureInfo language, out T content) where T : IContentData => TryGet(LinkOf(contentGuid), Strict(language.Name), out content);
    public bool TryGet<T>(Guid contentGuid, LoaderOptions settings, out T content) where T : IContentData => TryGet(LinkOf(contentGuid), settings, out content);

    public bool TryGet<T>(ContentReference contentLink, LoaderOptions? settings, out T content) where T : IContentData
    {
        var found = Load(contentLink, settings);
        content = found is T typed ? typed : default!;
        return found is T;
    }

    public IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, CultureInfo language) => GetItems(contentLinks, Strict(language.Name));
    public IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LoaderOptions settings)
        => contentLinks.Select(link => Load(link, settings)).OfType<IContent>().ToList();

    public IEnumerable<T> GetChildren<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData
    {
        // Children come back in the dictionary's order, unlike the host, which sorts them by the
        // parent's child sort order.
        lock (_nodes) return _nodes.Values.Where(n => n.ParentId == contentLink.ID).Select(n => Load(new(n.Id), settings)).OfType<T>().ToList();
    }

    public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
    {
        var ancestors = new List<IContent>();
        lock (_nodes)
        {
            for (var id = _nodes.GetValueOrDefault(contentLink.ID)?.ParentId ?? 0; _nodes.TryGetValue(id, out var node); id = node.ParentId)
            {
                ancestors.Add(Read(node, Pick(node, ContentReference.EmptyReference, null)!));
            }
        }

        return ancestors;
    }

    public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
    {
        lock (_nodes)
        {
            var found = new List<ContentReference>();
            for (var i = -1; i < found.Count; i++)
            {
                var parent = i < 0 ? contentLink.ID : found[i].ID;
                found.AddRange(_nodes.Values.Where(n => n.ParentId == parent).Select(n => new ContentReference(n.Id)));
            }

            return found;
        }
    }

    public IEnumerable<CultureInfo> ListLanguageBranches()
    {
        lock (_nodes) return _nodes.Values.SelectMany(n => n.Versions).Select(LanguageOf).Distinct().Select(CultureInfo.GetCultureInfo).ToList();
    }

    public IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents)
    {
        var targets = (includeDescendents ? GetDescendents(contentLink) : []).Select(d => d.ID).Append(contentLink.ID).ToHashSet();
        lock (_nodes)
        {
            return _nodes.Values.SelectMany(n => n.Versions.SelectMany(v => v.Property)
                    .SelectMany(p => References(p.Value).Where(r => targets.Contains(r.ID)).Select(r => (Owner: n.Id, r.ID, p.PropertyDefinitionID))))
                .Distinct().Select(x => new ReferenceInformation { OwnerID = new(x.Owner), ReferencedID = new(x.ID), PropertyDefinitionID = x.PropertyDefinitionID })
                .ToList();
        }
    }

    public IEnumerable<ContentVersion> List(ContentReference contentLink) => Versions(contentLink, _ => true);
    public IEnumerable<ContentVersion> List(ContentReference contentLink, string languageBranch) => Versions(contentLink, v => v.LanguageBranch == languageBranch);

    public IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount)
    {
        var languages = filter.Languages?.Select(l => l.Name).ToList();
        var found = (filter.ContentLink is null ? AllLinks() : [filter.ContentLink])
            .SelectMany(link => Versions(link, v => languages is null || languages.Contains(v.LanguageBranch!))).ToList();
        totalCount = found.Count;
        return found.Skip(startIndex).Take(maxRows).ToList();
    }

    public IEnumerable<ContentVersion> List(BatchVersionFilter filter)
        => filter.ContentLinks.SelectMany(link => Versions(link, v => filter.Statuses?.Contains(v.Status) ?? true)).ToList();

    public ContentVersion? Load(ContentReference contentLink) => List(contentLink).FirstOrDefault(v => v.ContentLink.WorkID == contentLink.WorkID);
    public ContentVersion? LoadPublished(ContentReference contentLink, string? languageBranch)
        => Versions(contentLink, v => v.Status == VersionStatus.Published && (languageBranch ?? v.LanguageBranch) == v.LanguageBranch).FirstOrDefault();
    public ContentVersion? LoadCommonDraft(ContentReference contentLink, string? languageBranch, string? variation)
        => Versions(contentLink, v => v.IsCommonDraft && (languageBranch ?? v.LanguageBranch) == v.LanguageBranch && v.Variation == variation).FirstOrDefault();

    public PermanentLinkMap? Find(Guid guid) => Map(n => n.Guid == guid);
    public PermanentLinkMap? Find(ContentReference contentReference) => Map(n => n.Id == contentReference.ID);
    public IEnumerable<PermanentLinkMap> Find(IEnumerable<Guid> guids) => guids.Select(Find).OfType<PermanentLinkMap>().ToList();
    public IEnumerable<PermanentLinkMap> Find(IEnumerable<ContentReference> contentReferences) => contentReferences.Select(Find).OfType<PermanentLinkMap>().ToList();

    private static string LanguageOf(IContent content) => (content as ILocale)?.Language.Name ?? string.Empty;
    private static VersionStatus StatusOf(IContent? content) => content is null ? VersionStatus.NotCreated : (content as IVersionable)?.Status ?? VersionStatus.Published;
    private static LoaderOptions Strict(string language) => [new LanguageLoaderOption { Language = CultureInfo.GetCultureInfo(language), FallbackBehaviour = LanguageBehaviour.Strict }];

    private void AddSystem(int id, Guid guid, int parentId, string typeName, string name)
    {
        var content = CreateDefault(_types.Load(typeName)!, new ContentReference(parentId));
        (content.Name, content.ContentGuid, content.ContentLink) = (name, guid, new ContentReference(id, ++_lastWorkId));
        ((IVersionable)content).Status = VersionStatus.Published;
        var node = new Node(id, guid, parentId, DefaultLanguage);
        node.Versions.Add(content);
        _nodes[id] = node;
    }

    private ContentActivity Activity(ContentActivity activity, IContent content, ContentActionType action)
    {
        (activity.ContentLink, activity.ContentGuid, activity.Language, activity.ActionType) = (content.ContentLink, content.ContentGuid, (content as ILocale)?.Language, action);
        activity.Variation = (content as IVersionable)?.Variation;
        return activity;
    }

    private void Raise<TArgs>(EventHandler<TArgs>? handler, TArgs args) => handler?.Invoke(this, args);

    private ContentReference LinkOf(Guid guid) => Find(guid)?.ContentReference ?? ContentReference.EmptyReference;

    private PermanentLinkMap? Map(Func<Node, bool> match)
    {
        lock (_nodes) return _nodes.Values.FirstOrDefault(match) is { } node ? new PermanentLinkMap(node.Guid, new ContentReference(node.Id)) : null;
    }

    private List<ContentReference> AllLinks()
    {
        lock (_nodes) return _nodes.Keys.Select(id => new ContentReference(id)).ToList();
    }

    private (Node Node, IContent Content) Current(ContentReference contentLink)
    {
        lock (_nodes)
        {
            var node = _nodes.GetValueOrDefault(contentLink.ID) ?? throw new EPiServerException($"Content {contentLink} not found.");
            return (node, Read(node, Pick(node, contentLink, null) ?? throw new EPiServerException($"Version {contentLink} not found.")));
        }
    }

    private IContent? Load(ContentReference contentLink, LoaderOptions? settings)
    {
        lock (_nodes)
        {
            return contentLink is not null && _nodes.TryGetValue(contentLink.ID, out var node) && Pick(node, contentLink, settings) is { } version
                ? Read(node, version) : null;
        }
    }

    /// <summary>
    /// The version a link asks for: its WorkID when it has one; else, per the language option, the
    /// published (or else the newest) version of the first language found among the one asked
    /// for, its fallback languages and the master language.
    /// </summary>
    private IContent? Pick(Node node, ContentReference contentLink, LoaderOptions? settings)
    {
        if (contentLink.WorkID != 0) return node.Versions.FirstOrDefault(v => v.ContentLink.WorkID == contentLink.WorkID);
        var option = settings?.Get<LanguageLoaderOption>();
        var asked = option is { Language.Name.Length: > 0, FallbackBehaviour: not LanguageBehaviour.MasterLanguage } ? option.Language.Name : null;
        var fallbacks = asked is null || option!.FallbackBehaviour == LanguageBehaviour.Strict ? []
            : _languages.ListEnabled().Where(l => l.LanguageID == asked && l.FallbackCulture is not null).Select(l => l.FallbackCulture!.Name);
        IEnumerable<string> order = asked is null ? [node.Master]
            : [asked, .. fallbacks, .. option!.FallbackBehaviour == LanguageBehaviour.FallbackWithMaster ? [node.Master] : Array.Empty<string>()];
        return order.Select(language => node.Versions.Where(v => LanguageOf(v) == language)
                .OrderByDescending(v => StatusOf(v) == VersionStatus.Published).ThenByDescending(v => v.ContentLink.WorkID).FirstOrDefault())
            .FirstOrDefault(v => v is not null);
    }

    /// <summary>A copy of a stored version with the state that belongs to the item: its parent, languages and whether it is in the recycle bin.</summary>
    private IContent Read(Node node, IContent version)
    {
        // The copy handed out here can be changed, unlike content loaded from the host, which is
        // read-only and must be copied with CreateWritableClone before it is changed.
        var content = Copy(version);
        content.ParentLink = new ContentReference(node.ParentId);
        for (var id = node.ParentId; _nodes.TryGetValue(id, out var parent); id = parent.ParentId)
        {
            content.IsDeleted |= id == WasteBasketId;
        }

        if (content is ILocalizable localizable)
        {
            localizable.ExistingLanguages = node.Versions.Select(LanguageOf).Distinct().Select(CultureInfo.GetCultureInfo).ToList();
            localizable.MasterLanguage = CultureInfo.GetCultureInfo(node.Master);
        }

        return content;
    }

    /// <summary>A copy of the content whose property collection holds the typed model's values (and blocks copied the same way).</summary>
    private T Copy<T>(T source) where T : IContentData
    {
        var type = source.GetType();
        var copy = (T)Activator.CreateInstance(type)!;
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
        {
            property.SetValue(copy, property.GetValue(source));
        }

        var contentType = source is IContent { ContentTypeID: not 0 } content ? _types.Load(content.ContentTypeID) : _types.Load(SharedBlocks.ModelOf(type));
        if (copy.ContentTypeID == 0) copy.ContentTypeID = contentType?.ID ?? 0;
        foreach (var definition in contentType?.PropertyDefinitions ?? [])
        {
            var data = (PropertyData)Activator.CreateInstance(definition.Type.DefinitionType)!;
            (data.Name, data.PropertyDefinitionID) = (definition.Name, definition.ID);
            var value = type.GetProperty(definition.Name) is { CanRead: true } clr ? clr.GetValue(source) : source.Property[definition.Name]?.Value;
            data.Value = value is BlockData block ? Copy(block) : value;
            copy.Property.Add(data);
        }

        return copy;
    }

    private IEnumerable<ContentVersion> Versions(ContentReference contentLink, Func<ContentVersion, bool> match)
    {
        lock (_nodes)
        {
            if (!_nodes.TryGetValue(contentLink.ID, out var node)) return [];
            var commonDrafts = node.Versions.Where(v => StatusOf(v) != VersionStatus.PreviouslyPublished).GroupBy(LanguageOf)
                .Select(g => g.Any(v => v.ContentLink.WorkID == node.CommonDrafts.GetValueOrDefault(g.Key)) ? node.CommonDrafts[g.Key] : g.MaxBy(v => v.ContentLink.WorkID)!.ContentLink.WorkID)
                .ToHashSet();
            return node.Versions.OrderByDescending(v => v.ContentLink.WorkID).Select(v => new ContentVersion
            {
                ContentLink = v.ContentLink, Name = v.Name, Status = StatusOf(v), LanguageBranch = LanguageOf(v),
                Variation = (v as IVersionable)?.Variation, Saved = (v as IChangeTrackable)?.Saved ?? default,
                IsCommonDraft = commonDrafts.Contains(v.ContentLink.WorkID),
            }).Where(match).ToList();
        }
    }

    private sealed class Provider(ContentStore store) : ContentProvider
    {
        public override IList<GetChildrenReferenceResult> GetChildrenReferences<T>(ContentReference contentLink, string? languageID, int startIndex, int maxRows)
        {
            lock (store._nodes)
            {
                var children = store._nodes.Values.Where(n => n.ParentId == contentLink.ID).Skip(Math.Max(startIndex, 0)).Take(maxRows < 0 ? int.MaxValue : maxRows);
                return children.Select(n => new GetChildrenReferenceResult { ContentLink = new(n.Id), ModelType = SharedBlocks.ModelOf(n.Versions[0].GetType()) })
                    .Where(c => typeof(T).IsAssignableFrom(c.ModelType) || typeof(T).IsAssignableFrom(SharedBlocks.ContentTypeOf(c.ModelType))).ToList();
            }
        }
    }

    /// <summary>The content a property value refers to: references, content area items, rich-text content and permanent links, link items.</summary>
    private IEnumerable<ContentReference> References(object? value) => value switch
    {
        ContentReference reference => [reference],
        ContentArea area => area.Items.Select(i => i.ContentLink),
        XhtmlString html => html.Fragments.SelectMany(f => f switch
        {
            ContentFragment content => [content.ContentLink],
            UrlFragment url => Find(PermanentLinkUtility.GetGuid(url.Url)) is { } map ? [map.ContentReference] : [],
            _ => Array.Empty<ContentReference>(),
        }),
        LinkItemCollection links => links.Select(l => Find(PermanentLinkUtility.GetGuid(l.Href ?? string.Empty))?.ContentReference).OfType<ContentReference>(),
        IEnumerable<ContentReference> list => list,
        BlockData block => block.Property.SelectMany(p => References(p.Value)),
        _ => [],
    };
}
