/*
 * The example site's typed content models: a start page, an article page with a property of each
 * kind the plug-in maps, a teaser block, and media types for images and other files.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.SpecializedProperties;

namespace Example.Models;

/// <summary>
/// The GUID in ContentType identifies this type to the CMS; each model here has its own, and
/// SiteContent looks types up by their CLR type through IContentTypeRepository.
/// </summary>
[ContentType(GUID = "6f1e7c2a-52d4-4a8e-9b61-0c3e1d5a7f01", DisplayName = "Start page")]
public class StartPage : PageData
{
    public virtual string? Heading { get; set; }
    /// <summary>
    /// Left empty at first creation; SiteContent fills it with the teaser block's reference in a
    /// second save.
    /// </summary>
    public virtual ContentArea? MainContentArea { get; set; }
}

[ContentType(GUID = "2b9d4e81-7c3f-4f0a-8d2e-5a6b7c8d9e02", DisplayName = "Article", Description = "A page with rich text, links and blocks.")]
public class ArticlePage : PageData
{
    /// <summary>
    /// Marks Heading as mandatory wherever data annotations are checked; SiteContent sets it on
    /// both articles.
    /// </summary>
    [Required]
    public virtual string? Heading { get; set; }
    public virtual XhtmlString? MainBody { get; set; }
    public virtual ContentArea? MainContentArea { get; set; }
    public virtual ContentReference? RelatedPage { get; set; }
    public virtual LinkItemCollection? Links { get; set; }
    /// <summary>
    /// A plain int, so an article that never sets it, like the news article, reads 0.
    /// </summary>
    public virtual int ReadingMinutes { get; set; }
    /// <summary>
    /// Nullable, so an unset date has no value; the about page stores a UTC time.
    /// </summary>
    public virtual DateTime? PublishedOn { get; set; }
    public virtual CategoryList? Topics { get; set; }
    /// <summary>
    /// A block held as a property value, not as shared content; SiteContent gives it a TeaserBlock
    /// with no content link of its own.
    /// </summary>
    public virtual TeaserBlock? Teaser { get; set; }
}

[ContentType(GUID = "9c0a1b2c-3d4e-4f50-8a6b-7c8d9e0f1a03", DisplayName = "Teaser")]
public class TeaserBlock : BlockData
{
    public virtual string? Heading { get; set; }
    public virtual string? Text { get; set; }
    public virtual ContentReference? Link { get; set; }
}

[ContentType(GUID = "d4e5f6a7-b8c9-4d0e-9f1a-2b3c4d5e6f04", DisplayName = "Image")]
public class ImageFile : ImageData
{
    /// <summary>
    /// Set on the logo image that SiteContent creates.
    /// </summary>
    public virtual string? AltText { get; set; }
}

[ContentType(GUID = "e5f6a7b8-c9d0-4e1f-8a2b-3c4d5e6f7a05", DisplayName = "File")]
public class GenericMedia : MediaData
{
    public virtual string? Description { get; set; }
}
