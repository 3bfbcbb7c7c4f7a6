/*
 * Checks two rules without the Site fixture: how IndexedContent builds document ids, and how a
 * property schema's type string gets its nullability marks.
 */
using System.Text.Json;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Core.Serializer;
using Dalnonix.Graph.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class DocumentRulesTests
{
    /// <summary>
    /// A fixed key makes each expected id an exact string.
    /// </summary>
    private static readonly Guid Key = Guid.Parse("7d3c1f52-0c5e-4a59-9d1b-2b1f7e5f9a10");

    [Fact]
    public void Ids_leave_the_version_out_for_published_versions_only()
    {
        // Published drops the version, so Key, 7 and en give Key_en_Published, while Draft keeps
        // it as Key_7_en_Draft. Version 0 with a trailing name gives Key_en_Draft_summer, and a
        // null status leaves the bare key.
        Assert.Equal($"{Key}_en_Published", IndexedContent.GetId(Key, 7, "en", PublicVersionStatus.Published).ToString());
        Assert.Equal($"{Key}_7_en_Draft", IndexedContent.GetId(Key, 7, "en", PublicVersionStatus.Draft).ToString());
        Assert.Equal($"{Key}_en_Draft_summer", IndexedContent.GetId(Key, 0, "en", PublicVersionStatus.Draft, "summer").ToString());
        Assert.Equal(Key.ToString(), IndexedContent.GetId(Key, 7, "en", null).ToString());
    }

    /// <summary>
    /// With nullability on, required adds ! after the item and, for a list, after the brackets too,
    /// while a list that is not required still has non-null items. With nullability off there is no
    /// mark, so a required list is [String].
    /// </summary>
    [Theory]
    [InlineData(true, true, false, "String!")]
    [InlineData(true, true, true, "[String!]!")]
    [InlineData(true, false, true, "[String!]")]
    [InlineData(true, false, false, "String")]
    [InlineData(false, true, true, "[String]")]
    public void Property_types_carry_nullability_marks_when_enabled(bool nullability, bool required, bool list, string expected)
    {
        // Each case builds its own container so that its EnableNullability choice reaches the
        // serializer options.
        var options = new ServiceCollection()
            .AddContentGraph(o => o.EnableNullability = nullability)
            .BuildServiceProvider()
            .GetRequiredService<IGraphSerializerOptionsFactory>()
            .GetOptions();
        var schema = new PropertySchema(new GraphPropertyDefinition("Title", GraphPropertyType.String, isList: list, required: required));

        using var json = JsonDocument.Parse(JsonSerializer.Serialize(schema, options));

        Assert.Equal(expected, json.RootElement.GetProperty("type").GetString());
    }
}
