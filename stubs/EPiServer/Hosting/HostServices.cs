/*
 * Stands in for the host CMS: its smaller services. The object cache over a MemoryCache (with
 * master keys), blobs as files on disk with their metadata beside them, background contexts run
 * as a principal, the site's languages, content bound to external items, and the site as the one
 * application: its host and the URLs of its content (pages by their route segments below the start
 * page, media below the asset roots) and their routes back.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Principal;
using System.Text.Json;
using EPiServer.Applications;
using EPiServer.Cms.FeatureManagement;
using EPiServer.Cms.Shell.UI.Rest.LanguageSettings.Internal;
using EPiServer.ContentBindings;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.DataAbstraction;
using EPiServer.Events;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Modules;
using EPiServer.Framework.Web.Resources;
using EPiServer.HtmlParsing;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace EPiServer.Hosting;

/// <summary>The stand-in host's settings: the site's address and its languages (the first is the default; "en" when none are set).</summary>
public class CmsStandInOptions
{
    public string SiteUrl { get; set; } = "http://localhost:5000/";
    public string[] Languages { get; set; } = [];
    /// <summary>Where blobs are kept; a folder in the temp directory when not set.</summary>
    public string? BlobPath { get; set; }
    /// <summary>Feature switches that are on (IFeatureEvaluator).</summary>
    public string[] Features { get; set; } = [];
    /// <summary>The site's shell modules: assembly name to module name (the assembly name when not set).</summary>
    public Dictionary<string, string> Modules { get; set; } = [];
}

public sealed class MemoryObjectCache(IMemoryCache cache) : ISynchronizedObjectInstanceCache
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _dependents = new();

    public object? Get(string key) => cache.Get(key);

    public void Insert(string key, object value, CacheEvictionPolicy evictionPolicy)
    {
        var options = new MemoryCacheEntryOptions();
        if (evictionPolicy.Expiration > TimeSpan.Zero && evictionPolicy.TimeoutType == CacheTimeoutType.Sliding) options.SlidingExpiration = evictionPolicy.Expiration;
        else if (evictionPolicy.Expiration > TimeSpan.Zero) options.AbsoluteExpirationRelativeToNow = evictionPolicy.Expiration;
        foreach (var master in evictionPolicy.CacheKeys.Concat(evictionPolicy.MasterKeys))
        {
            options.AddExpirationToken(new CancellationChangeToken(_dependents.GetOrAdd(master, _ => new()).Token));
        }

        cache.Set(key, value, options);
    }

    /// <summary>Removes the entry and every entry that names it as a dependency or master key.</summary>
    public void Remove(string key)
    {
        cache.Remove(key);
        if (_dependents.TryRemove(key, out var dependents)) dependents.Cancel();
    }

    public T ReadThrough<T>(string key, Func<T> readValue, ReadStrategy readStrategy) where T : class
    {
        if (Get(key) is T cached) return cached;
        lock (readStrategy == ReadStrategy.Wait ? string.Intern(key) : new object())
        {
            if (Get(key) is T value) return value;
            value = readValue();
            if (value is not null) cache.Set(key, value);
            return value!;
        }
    }
}

/// <summary>Blobs as files under a folder: "scheme://container/name" is the file container/name.</summary>
public sealed class FileBlobFactory(string root) : IBlobFactory
{
    public Blob GetBlob(Uri id) => new FileBlob(id, Path.Combine(root, id.Host, Uri.UnescapeDataString(id.AbsolutePath).TrimStart('/')));
}

public sealed class FileBlob(Uri id, string path) : Blob(id), IBlobMetadataAccess
{
    private string MetadataPath => path + ".metadata";

    public override Task<bool> ExistsAsync(CancellationToken cancellationToken = default) => Task.FromResult(File.Exists(path));

    public override Task<Stream> OpenReadAsync(CancellationToken cancellationToken = default)
        => File.Exists(path) ? Task.FromResult<Stream>(File.OpenRead(path)) : throw new BlobNotFoundException($"No blob {ID}.");

    public override Task<Stream> OpenWriteAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return Task.FromResult<Stream>(File.Create(path));
    }

    public async Task<BlobProperties?> GetPropertiesAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) return null;
        var metadata = File.Exists(MetadataPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(MetadataPath, cancellationToken))! : [];
        return new BlobProperties { Length = new FileInfo(path).Length, Metadata = metadata, ETag = ETag() };
    }

    public Task<bool> TrySetMetadataAsync(IReadOnlyDictionary<string, string> metadata, string? etag, CancellationToken cancellationToken = default)
    {
        lock (string.Intern(path))
        {
            if (!File.Exists(path) || (etag is not null && etag != ETag())) return Task.FromResult(false);
            File.WriteAllText(MetadataPath, JsonSerializer.Serialize(metadata));
        }

        return Task.FromResult(true);
    }

    private string ETag() => $"\"{File.GetLastWriteTimeUtc(path).Ticks:x}-{(File.Exists(MetadataPath) ? File.GetLastWriteTimeUtc(MetadataPath).Ticks : 0):x}\"";
}

/// <summary>Runs background work as a principal: the principal accessor gives it until the context is disposed.</summary>
public sealed class BackgroundContextFactory(PrincipalAccessor principalAccessor) : IBackgroundContextFactory
{
    public IBackgroundContext Create() => Create(principalAccessor.Principal);

    public IBackgroundContext Create(IPrincipal principal) => new Context(new PrincipalScope(principal, principalAccessor));

    private sealed class Context(PrincipalScope scope) : IBackgroundContext
    {
        public void Dispose() => scope.Dispose();
    }
}

/// <summary>The site's languages, their fallback languages (saved from pending changes), and the language settings those give all content.</summary>
public sealed class LanguageBranchRepository(CmsStandInOptions options)
    : ILanguageBranchRepository, IGlobalFallbackLanguageRepository, IContentLanguageSettingsHandler
{
    private readonly IList<LanguageBranch> _branches = (options.Languages.Length == 0 ? ["en"] : options.Languages).Distinct().Select(l => new LanguageBranch(CultureInfo.GetCultureInfo(l))).ToList();
    private readonly Dictionary<string, CultureInfo?> _pending = [];

    public IList<LanguageBranch> ListEnabled() => _branches.ToList();

    /// <summary>Sets, unsaved, the language <paramref name="language"/> falls back to (none for null).</summary>
    public void SetFallback(string language, string? fallback)
    {
        lock (_pending) _pending[language] = fallback is null ? null : CultureInfo.GetCultureInfo(fallback);
    }

    public Task SaveAsync(CancellationToken cancellationToken = default)
    {
        lock (_pending)
        {
            foreach (var branch in _branches.Where(b => _pending.ContainsKey(b.LanguageID))) branch.FallbackCulture = _pending[branch.LanguageID];
            _pending.Clear();
        }

        return Task.CompletedTask;
    }

    public GlobalLanguageFallbackStatus GetFallbackLanguagesStatus()
    {
        lock (_pending) return new(_branches.Where(b => _pending.ContainsKey(b.LanguageID)).ToList());
    }

    public void ResetFallbackLanguages()
    {
        lock (_pending) _pending.Clear();
    }

    public IEnumerable<ContentLanguageSetting>? Get(ContentReference contentLink)
    {
        var settings = ListEnabled().Where(b => b.FallbackCulture is not null).Select(b => new ContentLanguageSetting
        {
            LanguageBranch = b.LanguageID, LanguageBranchFallback = [b.FallbackCulture!.Name],
        }).ToList();
        return settings.Count == 0 ? null : settings;
    }
}

/// <summary>Asset folders: each in the content assets root, owned by the content whose GUID it carries.</summary>
public sealed class ContentAssets(ContentStore content) : ContentAssetHelper
{
    public override ContentAssetFolder? GetAssetFolder(ContentReference contentLink)
        => content.Find(contentLink) is { } owner
            ? content.GetChildren<ContentAssetFolder>(new ContentReference(ContentStore.ContentAssetsId), []).FirstOrDefault(f => f.ContentOwnerID == owner.Guid)
            : null;

    public override IContent? GetAssetOwner(ContentReference assetLink)
        => content.GetAncestors(assetLink).OfType<ContentAssetFolder>().FirstOrDefault() is { } folder && content.TryGet(folder.ContentOwnerID, out IContent owner)
            ? owner : null;
}

/// <summary>External content: content versions bound to items of an external content source by the items' identifiers; the site registers no source models.</summary>
public sealed class ExternalContent : IContentBinder, IContentBindingLoader, IContentSourceRegistry
{
    private readonly ConcurrentDictionary<(ContentReference Owner, string ExternalIdentifier), ContentBinding> _bindings = new();

    public Task<IEnumerable<IContent>> BindAsync(IEnumerable<IContent> contents, CancellationToken cancellationToken) => Task.FromResult(contents);

    /// <summary>Binds the content version to the external item of that identifier.</summary>
    public void Bind(ContentReference owner, string externalIdentifier) => _bindings[(owner, externalIdentifier)] = new ContentBinding { Owner = owner };

    public Task<IEnumerable<ContentBinding>> ListAsync(IEnumerable<string> externalIdentifiers, CancellationToken cancellationToken)
        => Task.FromResult<IEnumerable<ContentBinding>>(_bindings.Where(b => externalIdentifiers.Contains(b.Key.ExternalIdentifier)).Select(b => b.Value).ToList());

    public ContentSourceModel? GetModel(string? providerName) => null;
}

/// <summary>The host's typed events: each is handed to every registered IEventSubscriber of its type.</summary>
public static class EventSubscribers
{
    public static async Task PublishAsync<TEvent>(this IServiceProvider services, TEvent eventData, CancellationToken cancellationToken = default)
    {
        foreach (var subscriber in services.GetServices<IEventSubscriber<TEvent>>())
        {
            await subscriber.HandleAsync(eventData, new EventContext(), cancellationToken);
        }
    }
}

/// <summary>The attributes of rich text that hold links: href and src.</summary>
public sealed class LinkAttributes : ILinkAttributeMatch
{
    public bool IsLinkAttribute(ElementFragment element, AttributeFragment attribute) => attribute.Name.ToLowerInvariant() is "href" or "src";
}

/// <summary>The feature switches the site's options turn on; the UI's resources, modules and visual-builder layouts.</summary>
public sealed class ShellServices(CmsStandInOptions options) : IFeatureEvaluator, IClientResourceService, IModuleResourceResolver, ICompositionMapper
{
    public bool IsEnabled(string featureKey) => options.Features.Contains(featureKey, StringComparer.OrdinalIgnoreCase);

    public string ResolvePath(string moduleName, string moduleRelativeResourcePath) => $"{Paths.ProtectedRootPath}{moduleName}/{moduleRelativeResourcePath.TrimStart('/')}";

    /// <summary>The layout of an experience; the stand-in's experiences hold no rows, so it is the experience node alone.</summary>
    public Composition ToComposition(ExperienceData experience) => new() { Key = experience.ContentGuid.ToString("N"), Name = experience.Name, NodeType = "experience", Nodes = [] };

    public Composition ToSectionComposition(SectionData section) => new() { NodeType = "section", Nodes = [] };
}

/// <summary>The site as the one application, and the URLs of its content.</summary>
public sealed class SiteResolver : IApplicationResolver, IApplicationRepository, IUrlResolver
{
    private readonly ContentStore _content;
    private readonly InProcessWebsite _site;

    public SiteResolver(ContentStore content, CmsStandInOptions options)
    {
        var url = new Uri(options.SiteUrl);
        _content = content;
        _site = new InProcessWebsite("Site")
        {
            Hosts = [new ApplicationHost(url.Authority) { Type = ApplicationHostType.Primary, PreferredUrlScheme = url.Scheme == "https" ? UrlScheme.Https : UrlScheme.Http }],
        };
    }

    public ValueTask<Application?> GetByContentAsync(ContentReference contentLink, bool fallbackToDefault, CancellationToken cancellationToken)
        => ValueTask.FromResult(GetByContent(contentLink, fallbackToDefault));

    public Application? GetByContent(ContentReference contentLink, bool fallbackToDefault)
        => fallbackToDefault || _content.Find(contentLink) is not null ? _site : null;

    public Application? GetByContext() => _site;

    public Task<Application?> GetDefaultAsync() => Task.FromResult<Application?>(_site);

    /// <summary>
    /// "/{language}/" for the start page (a page right under the root), with the route segments of
    /// the pages below it; "/globalassets/..." and "/contentassets/..." for media. Null for blocks,
    /// folders, the root and content in the recycle bin.
    /// </summary>
    public string? GetUrl(ContentReference contentLink, string? language, VirtualPathArguments virtualPathArguments)
    {
        var found = language is null ? _content.TryGet(contentLink, out IContent content) : _content.TryGet(contentLink, CultureInfo.GetCultureInfo(language), out content);
        if (!found || content.IsDeleted || content is not (PageData or IContentMedia) || content.ContentLink.ID == ContentStore.WasteBasketId) return null;
        var path = _content.GetAncestors(contentLink).Reverse().Skip(1).Append(content).ToList();
        if (content is PageData && path.Count > 0 && path[0] is PageData)
        {
            return $"/{language ?? (content as ILocale)?.Language.Name}/" + string.Concat(path.Skip(1).Select(c => ((IRoutable)c).RouteSegment + "/"));
        }

        return content is IContentMedia && path.Count > 1 && path[0].ContentGuid == ContentStore.GlobalAssetsGuid
            ? "/globalassets/" + string.Join('/', path.Skip(1).Select(c => (c as IRoutable)?.RouteSegment))
            : content is IContentMedia && path.Count > 1 && path[0].ContentGuid == ContentStore.ContentAssetsGuid
                ? "/contentassets/" + string.Join('/', path.Skip(1).Select(c => (c as IRoutable)?.RouteSegment))
                : null;
    }

    public IContent? Route(UrlBuilder url)
    {
        var path = url.Uri.IsAbsoluteUri ? url.Uri.AbsolutePath : url.ToString().Split('?', '#')[0];
        foreach (var link in _content.GetDescendents(new ContentReference(ContentStore.RootId)))
        {
            foreach (var language in _content.List(link).Select(v => v.LanguageBranch).Distinct())
            {
                if (string.Equals(GetUrl(link, language, new VirtualPathArguments())?.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    return _content.TryGet(link, CultureInfo.GetCultureInfo(language!), out IContent content) ? content : null;
                }
            }
        }

        return null;
    }
}
