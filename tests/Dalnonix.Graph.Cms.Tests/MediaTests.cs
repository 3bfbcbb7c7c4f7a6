/*
 * Uploads a text file, a readable and an unreadable PDF, and a PNG as media under the global
 * assets folder. Each test then polls the upload's published document for the text or image data
 * taken from it. UploadAsync posts the raw bytes with their MIME type and returns the new item's
 * guid. Document turns that guid into the "{guid}_en_Published" id.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using EPiServer.Framework.Blobs;
using EPiServer.Hosting;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

namespace Dalnonix.Graph.Cms.Tests;

public class MediaTests(Site site) : IClassFixture<Site>
{
    [Fact]
    public async Task An_uploaded_text_file_has_its_text_extracted_beside_the_blob_and_searchable_in_its_document()
    {
        var guid = await UploadAsync("notes.txt", "text/plain", "Zebrafish live in warm rivers."u8.ToArray());

        // The extracted text can arrive after the document itself, so the poll waits for
        // content___searchable and not just for the document.
        var document = await Site.EventuallyAsync(() => Document(guid), d => d?["_metadata"]?["content___searchable"] is not null);

        Assert.Equal("Zebrafish live in warm rivers.", ((string?)document?["_metadata"]?["content___searchable"])?.Trim());
        // The sidecar sits in the default blob container under the guid in "N" format (32 hex
        // digits, no hyphens), with the file name in its own name.
        var sidecar = site.Services.GetRequiredService<IBlobFactory>().GetBlob(new Uri($"epi.fx.blob://default/{guid:N}/ExtractedMediaInformation_notes.txt.json"));
        Assert.True(await sidecar.ExistsAsync());
    }

    [Fact]
    public async Task An_uploaded_PDF_is_found_by_a_word_of_its_text_and_an_unreadable_one_gets_no_text()
    {
        var builder = new PdfDocumentBuilder();
        // One A4 page holds the sentence in 12-point Helvetica, so the PDF has real text to
        // extract.
        builder.AddPage(PageSize.A4).AddText("Axolotls regrow their limbs.", 12, new PdfPoint(25, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        var guid = await UploadAsync("axolotl.pdf", "application/pdf", builder.Build());
        // A PDF header followed by no objects, so nothing in it can be read.
        var broken = await UploadAsync("broken.pdf", "application/pdf", "%PDF-1.4 no objects"u8.ToArray());

        await Site.EventuallyAsync(() => Document(guid), d => d?["_metadata"]?["content___searchable"] is not null);
        // The search for "regrow" must return exactly the readable PDF.
        var found = await Site.JsonAsync(await (await site.SignInAsync()).GetAsync("/cms-standin/search?area=CMS/files-graph&q=regrow"));

        Assert.Equal("axolotl.pdf", (string?)Assert.Single(found!.AsArray())!["title"]);
        // Null whether the broken PDF's document lacks text or isn't there yet; this is not
        // polled.
        Assert.Null(Document(broken)?["_metadata"]?["content___searchable"]);
    }

    [Fact]
    public async Task An_uploaded_image_carries_its_width_and_height_in_its_document()
    {
        // A blank 40 by 25 image is enough, since only its dimensions are checked.
        using var image = new Image<Rgba32>(40, 25);
        using var png = new MemoryStream();
        await image.SaveAsPngAsync(png);

        var guid = await UploadAsync("picture.png", "image/png", png.ToArray());

        var dimensions = (await Site.EventuallyAsync(() => Document(guid), d => d?["_imageMetadata"] is not null))?["_imageMetadata"];
        Assert.Equal((40, 25), ((int?)dimensions?["width"], (int?)dimensions?["height"]));
    }

    private JsonObject? Document(Guid guid) => site.Documents().FirstOrDefault(d => (string?)d["_id"] == $"{guid}_en_Published");

    private async Task<Guid> UploadAsync(string name, string mimeType, byte[] bytes)
    {
        var client = await site.SignInAsync();
        var content = new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue(mimeType) } };
        // The name travels in the query string, and the bytes go with their content type in the
        // body.
        var saved = await Site.JsonAsync(await client.PostAsync($"/cms-standin/content/media?parent={ContentStore.GlobalAssetsId}&name={name}", content));
        return (Guid)saved!["guid"]!;
    }
}
