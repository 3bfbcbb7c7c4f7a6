/*
 * Checks how site content types become the graph's type model and how type changes reach the
 * graph. Some tests serialize ContentTypeMapper output with the graph serializer options and
 * inspect the JSON. Others sign in to the shared Site fixture, change types over its /cms-standin
 * routes, and then read the types the graph holds. Services builds a separate container for tests
 * that need conventions or extra registrations, so those registrations never touch the fixture's
 * services.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Conventions;
using Dalnonix.Graph.Core.Serializer;
using Dalnonix.Graph.DependencyInjection;
using EPiServer.DataAbstraction;
using EPiServer.Hosting;
using Example.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalnonix.Graph.Cms.Tests;

/// <summary>
/// The one Site instance is shared by every test in the class, so a type a test saves is best
/// deleted again, as the NewsPage test does.
/// </summary>
public class ContentTypeTests(Site site) : IClassFixture<Site>
{
    [Fact]
    public void The_full_model_holds_the_built_in_schemas_the_site_types_languages_and_links()
    {
        var model = Json(site.Services, m => m.MapAllToModel());

        var types = model["contentTypes"]!;
        // _Content names two built-in bases, in this order, while each site type names its
        // built-in base as the first contentType entry.
        Assert.Equal(["_Item", "_ChangesetItem"], types["_Content"]!["contentType"]!.AsArray().Select(t => (string?)t));
        Assert.Equal("_Page", (string?)types["ArticlePage"]!["contentType"]![0]);
        Assert.Equal("_Component", (string?)types["TeaserBlock"]!["contentType"]![0]);
        Assert.Equal("_Image", (string?)types["ImageFile"]!["contentType"]![0]);
        var article = types["ArticlePage"]!["properties"]!;
        // Each type string pairs with the property name at the same position; for example, Heading
        // is a non-null String and MainContentArea is a list of non-null _IContent.
        Assert.Equal(["String!", "RichText", "[_IContent!]", "ContentReference", "[Link!]", "TeaserBlockProperty"],
            new[] { "Heading", "MainBody", "MainContentArea", "RelatedPage", "Links", "Teaser" }.Select(p => (string?)article[p]!["type"]));
        Assert.NotNull(model["propertyTypes"]!["TeaserBlockProperty"]!["properties"]!["Text"]);
        Assert.Contains("en", model["languages"]!.AsArray().Select(l => (string?)l));
        // The DEFAULT link joins documents through their _metadata.container value.
        Assert.Equal("_metadata.container", (string?)model["links"]!["DEFAULT"]!["to"]);
    }

    [Fact]
    public void A_partial_model_of_one_type_sorts_without_the_types_it_refers_to()
    {
        var model = Json(site.Services, m => m.MapToModel(["ArticlePage"]));

        // Only the requested type is listed, not TeaserBlockProperty or the other types it refers
        // to, and a partial model carries no languages.
        Assert.Equal(["ArticlePage"], model["contentTypes"]!.AsObject().Select(t => t.Key));
        Assert.Null(model["languages"]);
    }

    [Fact]
    public async Task A_saved_type_reaches_the_graph_and_a_deleted_type_leaves_it()
    {
        var admin = await site.SignInAsync();

        (await admin.PostAsJsonAsync("/cms-standin/contenttypes", new ContentTypeModel("NewsPage", "Page", null, new() { ["Summary"] = "String" }, null))).EnsureSuccessStatusCode();
        // The predicate is the state the asserts below expect: NewsPage is present and its Summary
        // property is typed String.
        var saved = await Site.EventuallyAsync(site.ContentTypes, t => t["NewsPage"] is not null);
        Assert.Equal("String", (string?)saved["NewsPage"]?["properties"]?["Summary"]?["type"]);

        (await admin.DeleteAsync("/cms-standin/contenttypes/NewsPage")).EnsureSuccessStatusCode();
        // After the delete, NewsPage is gone while ArticlePage remains, which shows that the
        // delete removes only the named type.
        var deleted = await Site.EventuallyAsync(site.ContentTypes, t => t["NewsPage"] is null);
        Assert.Null(deleted["NewsPage"]);
        Assert.NotNull(deleted["ArticlePage"]);
    }

    [Fact]
    public async Task Saving_a_type_with_a_reserved_name_is_refused()
    {
        var admin = await site.SignInAsync();

        // The name richtext is expected to collide with a reserved name, so the reply is 400 with
        // text that names the rule.
        var response = await admin.PostAsJsonAsync("/cms-standin/contenttypes", new ContentTypeModel("richtext", "Page", null, null, null));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("reserved name", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Conventions_exclude_a_type_and_add_computed_fields()
    {
        // GenericMedia is left out of the model, and ArticlePage gets a Summary field computed by
        // ArticleFields.Summary.
        var services = Services(c => c.ExcludeContentType<GenericMedia>().ForInstancesOf<ArticlePage>().IncludeField(p => p.Summary()));

        var types = Json(services, m => m.MapAllToModel())["contentTypes"]!;

        Assert.Null(types["GenericMedia"]);
        Assert.Equal("String!", (string?)types["ArticlePage"]!["properties"]!["Summary"]!["type"]);
    }

    [Fact]
    public async Task A_base_type_provider_for_a_built_in_base_stops_the_start()
    {
        var services = Services(null, s => s.AddSingleton<IContentTypeBaseProvider, PageProvider>());
        // The validator is found among the hosted services by its type name and then started
        // directly, so its check runs inside the assert.
        var validator = services.GetServices<IHostedService>().Single(s => s.GetType().Name == "ContentTypeBaseProviderValidator");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => validator.StartAsync(CancellationToken.None));

        Assert.Contains("built-in CMS type 'Page'", error.Message);
    }

    /// <summary>The services as the example builds them, with conventions.</summary>
    private static IServiceProvider Services(Action<GraphConventionsBuilder>? conventions, Action<IServiceCollection>? more = null)
    {
        // The container gets an empty configuration and logging. The more callback runs last, so
        // its registrations are added after the defaults.
        var services = new ServiceCollection().AddSingleton<IConfiguration>(new ConfigurationBuilder().Build()).AddLogging();
        services.AddCmsStandIn();
        services.AddContentGraph(string.Empty, null, conventions);
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Serializing with the graph serializer options yields the same JSON names and type strings
    /// that the tests compare against.
    /// </summary>
    private static JsonNode Json(IServiceProvider services, Func<ContentTypeMapper, ContentTypesModel> map)
        => JsonSerializer.SerializeToNode(map(services.GetRequiredService<ContentTypeMapper>()),
            services.GetRequiredService<IGraphSerializerOptionsFactory>().GetOptions())!;

    /// <summary>
    /// Only Handles matters to the test: it claims the built-in Page base, which the validator
    /// rejects. The other members return empty results.
    /// </summary>
    private sealed class PageProvider : IContentTypeBaseProvider<EPiServer.Core.PageData>
    {
        public ContentTypeBase Handles => ContentTypeBase.Page;
        public GraphContentTypeDefinition GetContentTypeDefinition() => GraphContentTypeDefinition.Create("Product");
        public IEnumerable<GraphComponentDefinition> GetComponentDefinitions() => [];
        public Task BuildContentAsync(ContentBuilder builder, ContentMappingContext mappingContext, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

internal static class ArticleFields
{
    /// <summary>
    /// The computed Summary field takes the page's Name.
    /// </summary>
    public static string Summary(this ArticlePage page) => page.Name;
}
