/*
 * Checks preview tokens and client logging on sites whose indexing fails.
 * SilentFailingIndexingSite keeps FailingIndexingSite's settings and also turns off
 * AllowSendingLogs; each test class runs on one of the two sites. PublishAsync is shared, so both
 * classes trigger the failure with the same request. The log tests then watch the store's
 * ClientLogs under its lock.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace Dalnonix.Graph.Cms.Tests;

/// <summary>A site whose indexing fails: content is sent in chunks of no items.</summary>
public class FailingIndexingSite : Site
{
    protected override Dictionary<string, string?> Settings => new() { ["BatchMaxCount"] = "0" };
}

public class SilentFailingIndexingSite : FailingIndexingSite
{
    /// <summary>
    /// Copies the base settings before adding AllowSendingLogs, so BatchMaxCount stays at 0.
    /// </summary>
    protected override Dictionary<string, string?> Settings => new(base.Settings) { ["AllowSendingLogs"] = "false" };
}

public class PreviewAndLogTests(FailingIndexingSite site) : IClassFixture<FailingIndexingSite>
{
    [Fact]
    public async Task A_preview_token_reads_back_as_its_user_with_roles_and_expiry()
    {
        var editor = await site.SignInAsync("editor", "CmsEditors,Reviewers");
        // The token comes back as a JSON string.
        var token = await (await editor.PostAsync("/cms-standin/previewtoken", null)).Content.ReadFromJsonAsync<string>();

        // Reading the token back decodes its user, roles and expiry.
        var preview = await Site.JsonAsync(await editor.GetAsync($"/cms-standin/previewtoken?token={token}"));

        Assert.Equal("editor", (string?)preview!["user"]);
        Assert.Equal(["CmsEditors", "Reviewers"], preview["roles"]!.AsArray().Select(r => (string?)r));
        // The range accepts an expiry of about an hour without depending on exact timing.
        Assert.InRange(preview["expires"]!.GetValue<DateTimeOffset>(), DateTimeOffset.UtcNow.AddMinutes(50), DateTimeOffset.UtcNow.AddMinutes(61));
    }

    [Fact]
    public async Task A_preview_token_signed_with_another_secret_is_refused()
    {
        var handler = new JwtSecurityTokenHandler();
        // Built and signed here rather than issued by the site, with plausible claims, so the
        // signature alone has to cause the 401.
        var token = handler.WriteToken(handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = "graph", Audience = "graph", Expires = DateTime.UtcNow.AddHours(1),
            Subject = new ClaimsIdentity([new Claim("sub", "admin"), new Claim("role", "CmsAdmins")]),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(new byte[32]), SecurityAlgorithms.HmacSha256),
        }));

        var response = await (await site.SignInAsync()).GetAsync($"/cms-standin/previewtoken?token={token}");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task An_indexing_error_is_sent_to_the_client_log()
    {
        await PublishAsync(site, "Logged");

        // The list is copied under Store.Gate, so each poll reads a snapshot.
        var logs = await Site.EventuallyAsync(() => { lock (site.Store.Gate) return site.Store.ClientLogs.ToList(); }, l => l.Count > 0);

        // The error entry must name ContentIndexer.IndexAsync in its content.
        Assert.Contains(logs, l => (string?)l!["level"] == "Error" && ((string?)l["content"])!.Contains("ContentIndexer.IndexAsync"));
    }

    /// <summary>
    /// Posts an ArticlePage under parent 1 with the name also used as its Heading.
    /// </summary>
    internal static async Task PublishAsync(Site site, string name) => (await (await site.SignInAsync()).PostAsJsonAsync("/cms-standin/content/",
        new { type = "ArticlePage", parent = "1", name, properties = new { Heading = name } })).EnsureSuccessStatusCode();
}

public class SilentLogTests(SilentFailingIndexingSite site) : IClassFixture<SilentFailingIndexingSite>
{
    [Fact]
    public async Task Without_AllowSendingLogs_an_indexing_error_is_not_sent()
    {
        await PreviewAndLogTests.PublishAsync(site, "Not logged");

        // Gives the log three seconds to gain an entry; the test expects none, so the returned
        // count stays 0.
        var logs = await Site.EventuallyAsync(() => { lock (site.Store.Gate) return site.Store.ClientLogs.Count; }, c => c > 0, seconds: 3);

        Assert.Equal(0, logs);
    }
}
