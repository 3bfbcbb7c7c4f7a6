/*
 * The example site's content, created at start through the host's own repository: an image and a
 * teaser block (English and Swedish) among the global assets, the start page with the teaser, an
 * article using every kind of property (with a Swedish version) and a news article.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Initialization;
using EPiServer.Hosting;
using EPiServer.Initialization;
using EPiServer.SpecializedProperties;
using Example.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Example;

/// <summary>
/// ModuleDependency makes this module run after CmsCoreInitialization, so the store and
/// repositories resolved in Initialize are registered by then.
/// </summary>
[ModuleDependency(typeof(CmsCoreInitialization))]
public class SiteContent : IInitializableModule
{
    public void Initialize(InitializationEngine context)
    {
        var store = context.Services.GetRequiredService<ContentStore>();
        var types = context.Services.GetRequiredService<IContentTypeRepository>();
        var categories = context.Services.GetRequiredService<CategoryRepository>();
        // Categories 1 and 2 are the IDs that the articles' Topics lists use further down.
        categories.Save(new Category { ID = 1, Name = "News" });
        categories.Save(new Category { ID = 2, Name = "Products" });
        // Creates a default instance of the content type registered for T under the given parent,
        // names it and casts it back to T; T must be one of the registered models.
        T New<T>(ContentReference parent, string name) where T : IContentData
        {
            var content = store.CreateDefault(types.Load(typeof(T))!, parent);
            content.Name = name;
            return (T)content;
        }

        var image = New<ImageFile>(new ContentReference(ContentStore.GlobalAssetsId), "logo.png");
        image.AltText = "The site's logo";
        // The guid is set before the blob container because the container URI is built from it in
        // N form (32 hex digits, no dashes).
        image.ContentGuid = Guid.NewGuid();
        image.MimeType = "image/png";
        image.BinaryDataContainer = new Uri($"epi.fx.blob://default/{image.ContentGuid:N}");
        image.BinaryData = context.Services.GetRequiredService<IBlobFactory>().GetBlob(new Uri($"{image.BinaryDataContainer}/logo.png"));
        // Initialize is synchronous, so the async write is awaited by blocking; both usings close
        // the stream before the image is saved below.
        using (var stream = image.BinaryData.OpenWriteAsync().GetAwaiter().GetResult())
        using (var picture = new Image<Rgba32>(64, 32, Color.SteelBlue))
        {
            // Writes a 64 by 32 steel-blue PNG into the blob as the logo's binary data.
            picture.SaveAsPng(stream);
        }

        store.Save(image, VersionStatus.Published);

        var start = New<StartPage>(ContentReference.RootPage, "Home");
        start.Heading = "Welcome to the example site";
        // The versionless reference points to the page itself, not to this saved version, so the
        // links built from it follow later versions.
        var startLink = store.Save(start, VersionStatus.Published).ToReferenceWithoutVersion();

        // The teaser is created after the start page because its Link needs startLink.
        var teaser = New<TeaserBlock>(new ContentReference(ContentStore.GlobalAssetsId), "Welcome teaser");
        teaser.Heading = "Read about us";
        teaser.Text = "Who we are and what we do.";
        teaser.Link = startLink;
        // TeaserBlock does not derive from IContent; the cast relies on the instance the store
        // created implementing it.
        var teaserLink = store.Save((IContent)teaser, VersionStatus.Published).ToReferenceWithoutVersion();

        // Reloaded and given the Swedish culture, so the next save adds a Swedish version of the
        // same block.
        teaser = store.Get<TeaserBlock>(teaserLink);
        ((ILocalizable)teaser).Language = CultureInfo.GetCultureInfo("sv");
        teaser.Heading = "Läs om oss";
        teaser.Text = "Vilka vi är och vad vi gör.";
        store.Save((IContent)teaser, VersionStatus.Published);

        // The start page is saved a second time because its content area needs teaserLink, which
        // exists only once the teaser is saved.
        start = store.Get<StartPage>(startLink);
        start.MainContentArea = new ContentArea { Items = [new ContentAreaItem { ContentLink = teaserLink }] };
        store.Save(start, VersionStatus.Published);

        // The guids form the /link/{guid}.aspx permanent links in the rich text, and the div
        // carries both the teaser's reference and its guid.
        var startGuid = store.Find(startLink)!.Guid;
        var teaserGuid = store.Find(teaserLink)!.Guid;
        var about = New<ArticlePage>(startLink, "About us");
        about.Heading = "About us";
        about.MainBody = new XhtmlString(
            $"<p>We make <strong>examples</strong>. Go back <a href=\"/link/{startGuid:N}.aspx\">home</a>.</p>" +
            $"<p><img src=\"/link/{image.ContentGuid:N}.aspx\" alt=\"logo\" /></p>" +
            $"<div data-contentlink=\"{teaserLink}\" data-contentguid=\"{teaserGuid}\">Teaser</div>");
        about.MainContentArea = new ContentArea { Items = [new ContentAreaItem { ContentLink = teaserLink }] };
        about.RelatedPage = startLink;
        // One internal permanent link and one external link that opens in a new window.
        about.Links = [new LinkItem { Href = $"/link/{startGuid:N}.aspx", Text = "Home" }, new LinkItem { Href = "https://example.com/", Text = "Elsewhere", Target = "_blank" }];
        about.ReadingMinutes = 3;
        about.PublishedOn = new DateTime(2026, 1, 15, 9, 0, 0, DateTimeKind.Utc);
        about.Topics = [1, 2];
        // The inline teaser lives only inside this page's property.
        about.Teaser = new TeaserBlock { Heading = "Inline teaser", Text = "A block inside the page." };
        var aboutLink = store.Save(about, VersionStatus.Published).ToReferenceWithoutVersion();

        // The Swedish version gets its own name and route segment "om-oss".
        about = store.Get<ArticlePage>(aboutLink);
        about.Language = CultureInfo.GetCultureInfo("sv");
        about.Name = "Om oss";
        about.Heading = "Om oss";
        about.RouteSegment = "om-oss";
        store.Save(about, VersionStatus.Published);

        var news = New<ArticlePage>(startLink, "News");
        news.Heading = "First news";
        news.MainBody = new XhtmlString("<p>The site is open.</p>");
        news.Topics = [1];
        // Points at the about page, so the two articles reference each other through the start
        // page and this link.
        news.RelatedPage = aboutLink;
        store.Save(news, VersionStatus.Published);
    }

    /// <summary>
    /// Nothing is undone; the content lives in the store.
    /// </summary>
    public void Uninitialize(InitializationEngine context)
    {
    }
}
