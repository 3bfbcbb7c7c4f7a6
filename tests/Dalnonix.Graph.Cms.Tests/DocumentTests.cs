/*
 * Checks the documents the graph receives when content is saved through the Site fixture's
 * /cms-standin routes. Each test signs in, saves content with SaveAsync, and reads the indexed
 * document back with DocumentAsync by the id of its published English version. Each document key
 * carries its graph type after $$, as in Heading$$String. Home and Teaser find seeded content by
 * name under the root page and under global assets.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class DocumentTests(Site site) : IClassFixture<Site>
{
    private IContent Home => Content(ContentReference.RootPage, "Home");

    private IContent Teaser => Content(new ContentReference(ContentStore.GlobalAssetsId), "Welcome teaser");

    [Fact]
    public async Task Publishing_a_page_sends_its_document_with_every_property_mapped_and_deleting_it_removes_it()
    {
        // Both are read once at the start so the request body below can use their links and guids.
        var (home, teaser) = (Home, Teaser);
        var client = await site.SignInAsync();
        // Each property gets a value so that every kind is mapped: rich text holding an internal
        // link and a block, a content area, a page reference, links, a number, a date, a list of
        // category ids and an inline block.
        var (link, guid) = await SaveAsync(client, new
        {
            Type = "ArticlePage", Parent = home.ContentLink.ToString(), Name = "Every kind",
            Properties = new Dictionary<string, object>
            {
                ["Heading"] = "All of them",
                ["MainBody"] = $"<p>Go <a href=\"/link/{home.ContentGuid:N}.aspx\">home</a>.</p><div data-contentlink=\"{teaser.ContentLink.ID}\" data-contentguid=\"{teaser.ContentGuid}\">Teaser</div>",
                ["MainContentArea"] = Area(teaser.ContentLink),
                ["RelatedPage"] = home.ContentLink.ToString(),
                ["Links"] = new[] { new { Href = "https://example.com/", Text = "Elsewhere" } },
                ["ReadingMinutes"] = 7,
                ["PublishedOn"] = new DateTime(2026, 2, 1, 8, 0, 0, DateTimeKind.Utc),
                ["Topics"] = new[] { 2 },
                ["Teaser"] = new { Heading = "Inline", Text = "Inside the page" },
            },
        });

        // A published version has no version number in its id, hence guid_en_Published.
        var document = await DocumentAsync($"{guid}_en_Published");

        var key = guid.ToString("N");
        var metadata = document["_metadata"]!;
        // The key is the guid without hyphens, and the URL is built from the name, as the expected
        // /en/every-kind/ for the name Every kind shows.
        Assert.Equal((key, "en", "Published", "/en/every-kind/"), ((string?)metadata["key"], (string?)metadata["locale"], (string?)metadata["status"], (string?)metadata["url"]!["default"]));
        // The path runs from the root through Home to the page itself, with every entry an
        // N-format guid.
        Assert.Equal([ContentStore.RootGuid.ToString("N"), home.ContentGuid.ToString("N"), key], metadata["path"]!.AsArray().Select(p => (string?)p));
        Assert.Contains("_Page", metadata["types"]!.AsArray().Select(t => (string?)t));
        Assert.Equal("All of them", (string?)document["Heading$$String"]);
        var body = (string?)document["MainBody"]!["html$$String"];
        // The /link/ permanent link to Home is rewritten to its public URL /en/, while the block's
        // data attributes are kept.
        Assert.Contains("<a href=\"/en/\">home</a>", body);
        Assert.Contains($"data-contentguid=\"{teaser.ContentGuid}\"", body);
        // The rich text is also sent as a JSON tree, under a key ending in ___skip, and that tree
        // holds a link node.
        Assert.Contains("\"type\":\"link\"", (string?)document["MainBody"]!["json$$JSON___skip"]);
        // Content area items are expanded inline, so the teaser's own heading appears in the
        // document rather than a bare reference.
        var component = document["MainContentArea"]![0]!;
        Assert.Equal(("TeaserBlock", "ItemMetadata", "Read about us"), ((string?)component["__typename"], (string?)component["_metadata"]!["__typename"], (string?)component["Heading$$String"]));
        Assert.Equal(home.ContentGuid.ToString("N"), (string?)document["RelatedPage"]!["key$$String"]);
        Assert.Equal("https://example.com/", (string?)document["Links"]![0]!["url"]!["default$$String"]);
        Assert.Equal(7, (int?)document["ReadingMinutes$$Int"]);
        // The UTC date is sent as ISO text with milliseconds and a trailing Z.
        Assert.Equal("2026-02-01T08:00:00.000Z", (string?)document["PublishedOn$$DateTime"]);
        // The category id 2 is sent as its name, not as a number.
        Assert.Equal(["Products"], document["Topics$$String"]!.AsArray().Select(c => (string?)c));
        Assert.Equal(("TeaserBlockProperty", "Inline"), ((string?)document["Teaser"]!["__typename"], (string?)document["Teaser"]!["Heading$$String"]));

        (await client.DeleteAsync($"/cms-standin/content/{link}?permanent=true")).EnsureSuccessStatusCode();
        // A permanent delete must leave no document with the page's key: the predicate asks for an
        // empty list, and Assert.Empty then checks it.
        Assert.Empty(await Site.EventuallyAsync(() => site.Documents().Where(d => (string?)d["_metadata"]?["key"] == key).ToList(), d => d.Count == 0));
    }

    [Fact]
    public async Task Nested_blocks_in_content_areas_are_expanded_down_to_the_depth_limit_only()
    {
        var client = await site.SignInAsync();
        (await client.PostAsJsonAsync("/cms-standin/contenttypes", new { Name = "NestBlock", Base = "Block", Properties = new Dictionary<string, string> { ["Items"] = "ContentArea" } })).EnsureSuccessStatusCode();
        var inner = Teaser.ContentLink.ToString();
        // Nine NestBlocks are built from the inside out: Level 0 holds the teaser, and each next
        // level holds the one before it, so Level 8 is the outermost.
        for (var level = 0; level < 9; level++)
        {
            (inner, _) = await SaveAsync(client, new { Type = "NestBlock", Parent = ContentStore.GlobalAssetsId.ToString(), Name = $"Level {level}", Properties = new Dictionary<string, object> { ["Items"] = Area(ContentReference.Parse(inner)) } });
        }

        var (_, guid) = await SaveAsync(client, new { Type = "ArticlePage", Parent = Home.ContentLink.ToString(), Name = "Deep", Properties = new { Heading = "Deep", MainContentArea = Area(ContentReference.Parse(inner)) } });

        var levels = new List<string?>();
        // The loop follows the first item of each area down through Items until an area is missing
        // or empty.
        for (var area = (await DocumentAsync($"{guid}_en_Published"))["MainContentArea"]; area is JsonArray { Count: > 0 }; area = area[0]!["Items"])
        {
            levels.Add((string?)area[0]!["_metadata"]!["displayName___searchable"]);
        }

        // Range 1 to 8 gives Level 8 down to Level 1, so eight nested blocks are expanded while
        // Level 0, with the teaser inside it, is not.
        Assert.Equal(Enumerable.Range(1, 8).Select(l => $"Level {9 - l}"), levels);
    }

    [Fact]
    public async Task A_property_excluded_from_indexing_stays_out_of_the_document()
    {
        // The definition is changed on the shared repository, so the finally block puts back
        // Default for the later tests.
        var definition = site.Services.GetRequiredService<IContentTypeRepository>().Load("ArticlePage")!.PropertyDefinitions.First(p => p.Name == "ReadingMinutes");
        definition.IndexingType = IndexingType.None;
        try
        {
            var client = await site.SignInAsync();
            var (_, guid) = await SaveAsync(client, new { Type = "ArticlePage", Parent = Home.ContentLink.ToString(), Name = "Excluded", Properties = new { Heading = "Excluded", ReadingMinutes = 4 } });

            var document = await DocumentAsync($"{guid}_en_Published");

            Assert.Equal("Excluded", (string?)document["Heading$$String"]);
            // No key for ReadingMinutes may appear, whatever its type suffix.
            Assert.DoesNotContain(document, p => p.Key.StartsWith("ReadingMinutes"));
        }
        finally
        {
            definition.IndexingType = IndexingType.Default;
        }
    }

    [Fact]
    public async Task A_property_kind_without_a_mapper_of_its_own_is_sent_as_its_plain_value()
    {
        var client = await site.SignInAsync();
        (await client.PostAsJsonAsync("/cms-standin/contenttypes", new { Name = "FlagPage", Properties = new Dictionary<string, string> { ["Flag"] = "Boolean" } })).EnsureSuccessStatusCode();

        var (_, guid) = await SaveAsync(client, new { Type = "FlagPage", Parent = Home.ContentLink.ToString(), Name = "Flagged", Properties = new Dictionary<string, object> { ["Flag"] = true } });

        // The plain value true lands under Flag$$Boolean.
        Assert.True((bool?)(await DocumentAsync($"{guid}_en_Published"))["Flag$$Boolean"]);
    }

    /// <summary>
    /// Builds a content area with one item, referenced without its version.
    /// </summary>
    private static object Area(ContentReference item) => new { Items = new[] { new { ContentLink = item.ToReferenceWithoutVersion().ToString() } } };

    private IContent Content(ContentReference parent, string name)
        => site.Services.GetRequiredService<ContentStore>().GetChildren<IContent>(parent, new LoaderOptions()).First(c => c.Name == name);

    private static async Task<(string Link, Guid Guid)> SaveAsync(HttpClient client, object content)
    {
        // The saved content's link and guid are read from the reply's JSON.
        var saved = await Site.JsonAsync(await client.PostAsJsonAsync("/cms-standin/content", content));
        return ((string)saved!["contentLink"]!, (Guid)saved["guid"]!);
    }

    private async Task<JsonObject> DocumentAsync(string id)
    {
        // The document is looked up by _id. The null check after it fails the test with that id if
        // the document is absent.
        var documents = await Site.EventuallyAsync(site.Documents, d => d.Any(x => (string?)x["_id"] == id));
        return documents.FirstOrDefault(x => (string?)x["_id"] == id) ?? throw new Xunit.Sdk.XunitException($"No document {id}.");
    }
}
