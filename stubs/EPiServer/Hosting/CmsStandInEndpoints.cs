/*
 * Stands in for the host CMS: the actions of its editing and admin UI, as plain endpoints under
 * /cms-standin. Editors (policy episerver:cmsedit) save and publish content, add language
 * branches, move content, send it to the recycle bin, delete it for good, delete a language branch
 * or a version, set access rights, upload media, make a draft the common draft, and create
 * projects and add versions to them or remove them; admins (episerver:cmsadmin) save and delete
 * content types, convert pages to another page type, import content, save a language's fallback
 * language, bind content to external items and report changed ones, truncate the activity log,
 * and start, stop and read scheduled jobs.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Cms.Shell.UI.Rest.LanguageSettings.Internal;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Enterprise.Transfer;
using EPiServer.Framework;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Hosting;

/// <summary>
/// Content as the editing UI posts it: the item to change (ContentLink) or the type and parent of a
/// new one, its language, name and property values by property name, and the status to save it with
/// (Published, CheckedOut, CheckedIn, AwaitingApproval, Rejected).
/// </summary>
public record ContentModel(string? ContentLink, string? Type, string? Parent, string? Language, string? Name,
    Dictionary<string, JsonElement>? Properties, VersionStatus Status = VersionStatus.Published);

/// <summary>A content type as the admin UI posts it: properties to add or change (name to CLR type name, such as String or XhtmlString) and to remove.</summary>
public record ContentTypeModel(string Name, string? Base, string? Description, Dictionary<string, string>? Properties, string[]? RemoveProperties);

/// <summary>What an import brought in: the GUIDs of its content (kept as they were in the package) and its content types.</summary>
public sealed record TransferContext(IDictionary<Guid, Guid> LinkGuidMap, IList<ContentType> ContentTypes) : ITransferContext;

public static class CmsStandInEndpoints
{
    public static WebApplication UseCmsStandIn(this WebApplication app)
    {
        app.UseAuthentication();
        app.UseAuthorization();
        var cms = app.MapGroup("/cms-standin");
        cms.AddEndpointFilter(async (context, next) =>
        {
            try
            {
                return await next(context);
            }
            catch (EPiServerException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        });
        cms.MapGet("/signin", (HttpContext context, string user, string? roles, string? instancePermissions) =>
            CmsStandInServiceCollectionExtensions.SignInAsync(context, user, roles, instancePermissions));
        cms.MapGet("/signout", (HttpContext context) => context.SignOutAsync(CmsStandInServiceCollectionExtensions.AuthenticationScheme));

        CmsShell.MapCmsShell(app, cms);
        var edit = cms.MapGroup("/content").RequireAuthorization("episerver:cmsedit");
        edit.MapPost("/", (ContentModel model, ContentStore store, ContentTypeStore types, CurrentContentContext context) =>
        {
            // The save comes from the editing UI while the context names the content.
            context.ContentLink = model.ContentLink is null ? ContentReference.Parse(model.Parent ?? "0") : ContentReference.Parse(model.ContentLink);
            try
            {
                return SaveContent(model, store, types);
            }
            finally
            {
                context.ContentLink = null;
            }
        });
        edit.MapPost("/{link}/move", (string link, string to, ContentStore store) => store.Move(ContentReference.Parse(link), ContentReference.Parse(to)));
        edit.MapDelete("/{link}", (string link, bool? permanent, ContentStore store) =>
        {
            if (permanent == true) store.Delete(ContentReference.Parse(link));
            else store.Move(ContentReference.Parse(link), ContentReference.WasteBasket);
        });
        edit.MapDelete("/{link}/languages/{language}", (string link, string language, ContentStore store) => store.DeleteLanguageBranch(ContentReference.Parse(link), language));
        edit.MapDelete("/{link}/versions/{workId:int}", (string link, int workId, ContentStore store) => store.DeleteVersion(new ContentReference(ContentReference.Parse(link).ID, workId)));
        edit.MapPut("/{link}/acl", (string link, AccessControlEntry[] entries, ContentStore store) => store.SaveSecurity(ContentReference.Parse(link), entries));
        edit.MapPost("/{link}/commondraft", async (string link, ContentStore store, IServiceProvider services) =>
        {
            var version = ContentReference.Parse(link);
            await services.PublishAsync(new CommonDraftAssignedEvent(version, store.SetCommonDraft(version)));
        });
        var projects = cms.MapGroup("/projects").RequireAuthorization("episerver:cmsedit");
        projects.MapPost("/", (string name, string? alias, ProjectRepository repository) =>
        {
            var project = new Project { Name = name, Alias = alias };
            repository.Save(project);
            return new { project.ID };
        });
        projects.MapPost("/{id:int}/items/{link}", (int id, string link, ProjectRepository repository) =>
            repository.SaveItems([new ProjectItem { ProjectID = id, ContentLink = ContentReference.Parse(link) }]));
        projects.MapDelete("/{id:int}/items/{link}", (int id, string link, ProjectRepository repository) => repository.DeleteItems(id, [ContentReference.Parse(link)]));
        edit.MapPost("/media", async (HttpRequest request, string parent, string name, ContentStore store, ContentTypeStore types, IBlobFactory blobs) =>
        {
            var image = Path.GetExtension(name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp";
            // The type is chosen from a fixed list of image extensions. Those files get the first
            // Image-based type, and other files the first Media-based type, falling back to any
            // media or image type. The CMS instead matches the file's extension against the
            // extensions that each media type names in its [MediaDescriptor] attribute.
            var type = types.List().FirstOrDefault(t => t.Base == (image ? ContentTypeBase.Image : ContentTypeBase.Media))
                ?? types.List().First(t => t.Base == ContentTypeBase.Media || t.Base == ContentTypeBase.Image);
            var media = (MediaData)store.CreateDefault(type, ContentReference.Parse(parent));
            media.Name = name;
            media.ContentGuid = Guid.NewGuid();
            media.BinaryDataContainer = new Uri($"epi.fx.blob://default/{media.ContentGuid:N}");
            media.BinaryData = blobs.GetBlob(new Uri($"{media.BinaryDataContainer}/{Uri.EscapeDataString(name)}"));
            media.MimeType = request.ContentType;
            await using (var stream = await media.BinaryData.OpenWriteAsync())
            {
                await request.Body.CopyToAsync(stream);
            }

            return Results.Ok(new { contentLink = store.Save(media, VersionStatus.Published).ToString(), Guid = media.ContentGuid });
        });

        var admin = cms.MapGroup("").RequireAuthorization("episerver:cmsadmin");
        admin.MapPost("/contenttypes", (ContentTypeModel model, ContentTypeStore types) => SaveContentType(model, types));
        admin.MapDelete("/contenttypes/{name}", async (string name, ContentTypeStore types) =>
        {
            if (types.Load(name) is not { } type) return Results.NotFound();
            await types.DeleteAsync(type);
            return Results.Ok();
        });
        admin.MapPost("/content/{link}/convert", (string link, string to, bool? recursive, ContentStore store, ContentTypeStore types) =>
        {
            if (types.Load(to) is not PageType pageType) return Results.BadRequest($"No page type '{to}'.");
            store.ConvertPages(ContentReference.Parse(link), pageType, recursive == true);
            return Results.Ok();
        });
        admin.MapPost("/contentsources/bindings", (string content, string externalIdentifier, [FromServices] ExternalContent external) =>
            external.Bind(ContentReference.Parse(content), externalIdentifier));
        admin.MapPost("/contentsources/changes", ([FromQuery] string[] externalIdentifiers, IServiceProvider services) => services.PublishAsync(
            new ContentSourceItemsEvent { ItemChanges = externalIdentifiers.Select(i => new ContentSourceItemChange { ExternalIdentifier = i }).ToList() }));
        admin.MapPost("/activities/truncate", (ActivityLog activities, IServiceProvider services) => new { Removed = activities.Truncate(services.GetServices<ITruncateRestriction>()) });
        admin.MapPost("/import", (ContentModel[] items, ContentStore store, ContentTypeStore types, ContextCache cache) =>
        {
            // The package's content is saved while its transfer context is current (the saves'
            // events see an import); then the import is completed.
            var (transfer, saved) = (new TransferContext(new Dictionary<Guid, Guid>(), []), new List<ContentReference>());
            cache["CurrentITransferContext"] = transfer;
            try
            {
                foreach (var item in items) SaveContent(item, store, types, saved);
            }
            finally
            {
                cache["CurrentITransferContext"] = null;
            }

            foreach (var guid in saved.Select(link => store.Find(link)!.Guid)) transfer.LinkGuidMap[guid] = guid;
            store.ImportCompleted(transfer);
            return saved.Select(link => link.ToString());
        });
        admin.MapPost("/languages/{language}/fallback", async (string language, string? to, LanguageBranchRepository languages, IGlobalFallbackLanguageRepository fallbacks) =>
        {
            languages.SetFallback(language, to);
            await fallbacks.SaveAsync();
        });
        admin.MapGet("/jobs", (ScheduledJobs jobs) => jobs.List().Select(j => new { j.Attribute.DisplayName, j.Job }));
        admin.MapGet("/jobs/{id:guid}", (Guid id, ScheduledJobs jobs) => jobs.Get(id) is { } job ? Results.Ok(job) : Results.NotFound());
        admin.MapPost("/jobs/{id:guid}/start", (Guid id, ScheduledJobs jobs) =>
        {
            if (jobs.Get(id) is not { } job) return Results.NotFound();
            _ = jobs.StartAsync(job);
            return Results.Accepted($"/cms-standin/jobs/{id}");
        });
        admin.MapPost("/jobs/{id:guid}/stop", (Guid id, ScheduledJobs jobs) => jobs.Cancel(id));
        return app;
    }

    private static IResult SaveContent(ContentModel model, ContentStore store, ContentTypeStore types, List<ContentReference>? savedLinks = null)
    {
        var language = model.Language is null ? null : CultureInfo.GetCultureInfo(model.Language);
        IContent content;
        if (model.ContentLink is not null)
        {
            var link = ContentReference.Parse(model.ContentLink);
            if (!store.TryGet(link, out content))
            {
                return Results.NotFound();
            }

            if (language is not null && content is ILocalizable localizable && !store.TryGet(link, language, out content))
            {
                // A new language branch starts from the master language version.
                localizable.Language = language;
                content = (IContent)localizable;
            }
        }
        else if (types.Load(model.Type ?? string.Empty) is { } type)
        {
            content = store.CreateDefault(type, ContentReference.Parse(model.Parent ?? ContentReference.RootPage.ToString()), language);
        }
        else
        {
            return Results.BadRequest($"No content type '{model.Type}'.");
        }

        content.Name = model.Name ?? content.Name;
        foreach (var (name, value) in model.Properties ?? [])
        {
            var clr = content.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var data = content.Property[name];
            var valueType = clr?.PropertyType ?? data?.PropertyValueType ?? throw new BadHttpRequestException($"No property '{name}'.");
            var converted = valueType == typeof(XhtmlString) ? new XhtmlString(value.GetString())
                : value.Deserialize(valueType, JsonSerializerOptions.Web);
            if (clr is not null) clr.SetValue(content, converted);
            else data!.Value = converted;
        }

        var saved = store.Save(content, model.Status);
        savedLinks?.Add(saved);
        return Results.Ok(new { contentLink = saved.ToString(), store.Find(saved)!.Guid });
    }

    private static async Task<IResult> SaveContentType(ContentTypeModel model, ContentTypeStore types)
    {
        var existing = types.Load(model.Name);
        var type = new ContentType
        {
            ID = existing?.ID ?? 0, GUID = existing?.GUID ?? Guid.NewGuid(), Name = model.Name, ModelType = existing?.ModelType,
            Base = existing?.Base ?? new ContentTypeBase(model.Base ?? ContentTypeBase.Page.ToString()),
            Description = model.Description ?? existing?.Description, Source = existing?.Source, Contracts = existing?.Contracts ?? [],
            PropertyDefinitions = existing?.PropertyDefinitions.Where(p => model.RemoveProperties?.Contains(p.Name) != true && model.Properties?.ContainsKey(p.Name) != true).ToList() ?? [],
        };
        foreach (var (name, clrTypeName) in model.Properties ?? [])
        {
            type.PropertyDefinitions.Add(types.Define(name, clrTypeName) ?? throw new BadHttpRequestException($"No property type '{clrTypeName}'."));
        }

        await types.SaveAsync(type);
        return Results.Ok(new { type.ID, type.GUID });
    }
}
