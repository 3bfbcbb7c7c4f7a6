/*
 * Stands in for the remote graph service: its GraphQL endpoint, parsed with GraphQL-Parser.
 * Queries evaluate _Content (or a type name, which keeps that type's documents) over the current
 * slot's documents: where (field filters with eq, in, match, startsWith, contains, like; _and, _or,
 * _fulltext over the ___searchable fields), orderBy (fields and _ranking by relevance), limit, skip,
 * locale, and the selection with aliases giving items, item and total. A document key matches a
 * field by its name before any "$$" or "___" suffix. Tombstones and expired documents show only as
 * the cg-include-* headers ask, and with cg-username/cg-roles only the documents whose _rbac lets
 * that user or a role read.
 * Mutations switch the smooth-rebuild slots.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GraphQLParser;
using GraphQLParser.AST;

namespace GraphService;

public static class GraphQuery
{
    private static readonly HashSet<string> Operators = ["eq", "in", "match", "startsWith", "contains", "like", "boost", "synonyms"];

    public static JsonObject Execute(GraphStore store, JsonObject request, Func<string, string?> header, bool mayMutate)
    {
        try
        {
            var document = Parser.Parse((string?)request["query"] ?? "");
            // Only the first operation in the document runs, and any operationName in the request
            // is ignored. GraphQL instead picks the operation named by operationName when a
            // document holds several.
            var operation = document.Definitions.OfType<GraphQLOperationDefinition>().FirstOrDefault()
                ?? throw new InvalidOperationException("The document has no operation.");
            // Variables come only from the request, so a default value declared on a variable is
            // never applied and an omitted variable gives null. Under GraphQL an omitted variable
            // takes its declared default.
            var variables = request["variables"] as JsonObject ?? [];
            var data = new JsonObject();
            foreach (var field in operation.SelectionSet.Selections.OfType<GraphQLField>())
            {
                var arguments = new JsonObject((field.Arguments?.Items ?? []).Select(a => KeyValuePair.Create(a.Name.StringValue, Value(a.Value, variables))));
                data[(field.Alias?.Name ?? field.Name).StringValue] = operation.Operation == OperationType.Mutation
                    ? mayMutate ? Mutate(store, field.Name.StringValue, arguments) : throw new InvalidOperationException("Mutations need the application's credentials.")
                    : Content(store, field, arguments, header);
            }

            return new JsonObject { ["data"] = data };
        }
        catch (Exception ex) when (ex is GraphQLParser.Exceptions.GraphQLSyntaxErrorException or InvalidOperationException or FormatException)
        {
            return new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = ex.Message }) };
        }
    }

    private static JsonNode Mutate(GraphStore store, string name, JsonObject arguments)
    {
        switch (name)
        {
            case "deployNewAccountVersion": store.Deploy(arguments["languages"]); break;
            case "useNewAccountVersion": store.UseNew(); break;
            case "abandonSlot": store.Abandon(); break;
            case "useOldAccountVersion": store.UseOld(); break;
            default: throw new InvalidOperationException($"Unknown mutation '{name}'.");
        }

        return "done";
    }

    private static JsonObject Content(GraphStore store, GraphQLField field, JsonObject arguments, Func<string, string?> header)
    {
        var type = field.Name.StringValue;
        var deleted = header("cg-include-deleted-only") == "true" ? (bool?)true : header("cg-include-deleted") == "true" ? null : false;
        var expired = header("cg-include-expired") == "true";
        var user = header("cg-username") is { } name ? Uri.UnescapeDataString(name) : null;
        var readers = (header("cg-roles") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => $"r:{Uri.UnescapeDataString(r)}:Read")
            .Append("r:Everyone:Read").Append($"u:{user}:Read").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var locales = arguments["locale"] is JsonArray list ? list.Select(l => (string?)l).ToList() : [(string?)arguments["locale"]];
        var where = arguments["where"] as JsonObject;
        var hits = new List<(JsonObject Document, double Score)>();
        foreach (var document in store.Slot("default", false).Documents.Values)
        {
            var metadata = document["_metadata"];
            var locale = ((string?)metadata?["locale"])?.Replace('-', '_');
            var score = 0d;
            if ((type == "_Content" || Texts(metadata?["types"]).Contains(type) || (string?)document["__typename"] == type)
                && (user is null || document["_rbac"] is not JsonArray || Texts(document["_rbac"]).Any(readers.Contains))
                && (deleted is null || ((bool?)document["_deleted"] ?? false) == deleted)
                && (expired || !(DateTimeOffset.TryParse((string?)metadata?["expired"], CultureInfo.InvariantCulture, out var until) && until < DateTimeOffset.UtcNow))
                && locales.Any(l => l is null or "ALL" || string.Equals(l.Replace('-', '_'), locale, StringComparison.OrdinalIgnoreCase))
                && (where is null || Match(document, where, document, ref score) != false))
            {
                hits.Add((document, score));
            }
        }

        var order = new List<(string[] Path, string Direction)>();
        Flatten(arguments["orderBy"] as JsonObject, [], order);
        hits.Sort((a, b) => order.Select(o => o.Path is ["_ranking"]
                ? b.Score.CompareTo(a.Score)
                : Compare(At(a.Document, o.Path), At(b.Document, o.Path)) * (o.Direction == "DESC" ? -1 : 1))
            .FirstOrDefault(c => c != 0));
        var page = hits.Skip((int?)arguments["skip"] ?? 0).Take((int?)arguments["limit"] ?? 20).Select(h => h.Document).ToList();

        var result = new JsonObject();
        foreach (var selection in Fields(field.SelectionSet))
        {
            // Selections are not checked against any schema, so a misspelled or unknown field just
            // gives null. A GraphQL server would reject such a query with a validation error.
            result[(selection.Alias?.Name ?? selection.Name).StringValue] = selection.Name.StringValue switch
            {
                "items" => new JsonArray(page.Select(d => Select(d, selection.SelectionSet)).ToArray()),
                "item" => page.Count > 0 ? Select(page[0], selection.SelectionSet) : null,
                "total" => hits.Count,
                _ => null
            };
        }

        return result;
    }

    private static void Flatten(JsonObject? orderBy, string[] path, List<(string[], string)> order)
    {
        foreach (var (key, value) in orderBy ?? [])
        {
            if (value is JsonObject nested)
            {
                Flatten(nested, [.. path, key], order);
            }
            else
            {
                order.Add(([.. path, key], (string?)value ?? "ASC"));
            }
        }
    }

    /// <summary>The selection applied to a value: objects field by field, lists element by element.</summary>
    private static JsonNode? Select(JsonNode? node, GraphQLSelectionSet? selections) => node switch
    {
        JsonArray list => new JsonArray(list.Select(n => Select(n, selections)).ToArray()),
        JsonObject o when selections is not null => new JsonObject(Fields(selections).Select(f => KeyValuePair.Create(
            (f.Alias?.Name ?? f.Name).StringValue, Select(Find(o, f.Name.StringValue), f.SelectionSet)))),
        _ => node?.DeepClone()
    };

    private static IEnumerable<GraphQLField> Fields(GraphQLSelectionSet? selections) => (selections?.Selections ?? []).OfType<GraphQLField>();

    private static JsonNode? Find(JsonNode? node, string name) => node is JsonObject o
        ? o.TryGetPropertyValue(name, out var value) ? value : o.FirstOrDefault(p => BaseName(p.Key) == name).Value
        : null;

    private static string BaseName(string key) => key.Split("$$")[0].Split("___")[0];

    private static JsonNode? At(JsonNode? node, string[] path) => path.Aggregate(node, Find);

    /// <summary>True, false, or null where no condition applies (as for a null or empty operand).</summary>
    private static bool? Match(JsonNode? node, JsonObject where, JsonObject document, ref double score)
    {
        bool? result = null;
        foreach (var (key, condition) in where)
        {
            bool? matched = null;
            var conditions = condition as JsonArray ?? [];
            switch (key)
            {
                case "_and" or "_or":
                    foreach (var part in conditions.OfType<JsonObject>().Append(condition as JsonObject).OfType<JsonObject>())
                    {
                        var m = Match(node, part, document, ref score);
                        matched = m is null ? matched : key == "_and" ? (matched ?? true) && m.Value : (matched ?? false) || m.Value;
                    }

                    break;
                case "_fulltext":
                    matched = Test(new JsonArray(Searchable(document, false).Select(t => (JsonNode?)t).ToArray()), condition as JsonObject ?? [], ref score);
                    break;
                default:
                    var value = Find(node, key);
                    if (condition is JsonObject c && c.Any(p => Operators.Contains(p.Key)))
                    {
                        matched = Test(value, c, ref score);
                    }
                    else if (condition is JsonObject nested)
                    {
                        foreach (var item in value is JsonArray items ? [.. items] : new[] { value })
                        {
                            var m = Match(item, nested, document, ref score);
                            matched = m is null ? matched : (matched ?? false) || m.Value;
                        }
                    }

                    break;
            }

            if (matched == false)
            {
                return false;
            }

            result = matched ?? result;
        }

        return result;
    }

    private static bool? Test(JsonNode? value, JsonObject operators, ref double score)
    {
        var texts = Texts(value);
        var boost = (double?)operators["boost"] ?? 1;
        bool? result = null;
        foreach (var (name, operand) in operators)
        {
            var text = operand is JsonValue ? operand.ToString() : null;
            if (operand is null || name is "boost" or "synonyms" || text == "" && name is "match" or "startsWith" or "contains" or "like")
            {
                continue;
            }

            var list = Texts(operand);
            bool matched = name switch
            {
                "eq" => texts.Contains(text, StringComparer.OrdinalIgnoreCase),
                "in" => texts.Any(t => list.Contains(t, StringComparer.OrdinalIgnoreCase)),
                "match" => Words(text).Intersect(texts.SelectMany(Words)).Any(),
                "startsWith" => texts.Any(t => t.StartsWith(text!, StringComparison.OrdinalIgnoreCase)),
                "contains" => texts.Any(t => t.Contains(text!, StringComparison.OrdinalIgnoreCase)),
                "like" => texts.Any(t => Regex.IsMatch(t, "^" + Regex.Escape(text!).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)),
                _ => throw new InvalidOperationException($"Unknown operator '{name}'.")
            };
            if (!matched)
            {
                return false;
            }

            score += name is "match" or "startsWith" or "contains" or "like" ? boost : 0;
            result = true;
        }

        return result;
    }

    /// <summary>The texts of the ___searchable fields, at any depth.</summary>
    private static IEnumerable<string> Searchable(JsonNode? node, bool inside) => node switch
    {
        JsonObject o => o.SelectMany(p => Searchable(p.Value, inside || p.Key.EndsWith("___searchable"))),
        JsonArray a => a.SelectMany(n => Searchable(n, inside)),
        JsonValue v when inside => [v.ToString()],
        _ => []
    };

    private static List<string> Texts(JsonNode? node) => node switch
    {
        JsonArray a => a.SelectMany(Texts).ToList(),
        JsonValue v => [v.ToString()],
        _ => []
    };

    private static IEnumerable<string> Words(string? text) => Regex.Split((text ?? "").ToLowerInvariant(), @"\W+").Where(w => w.Length > 0);

    private static int Compare(JsonNode? a, JsonNode? b) => (a, b) switch
    {
        (null, null) => 0,
        (null, _) => 1,
        (_, null) => -1,
        _ when double.TryParse(a.ToString(), CultureInfo.InvariantCulture, out var x) && double.TryParse(b.ToString(), CultureInfo.InvariantCulture, out var y) => x.CompareTo(y),
        _ => string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase)
    };

    private static JsonNode? Value(GraphQLValue value, JsonObject variables) => value switch
    {
        GraphQLVariable v => variables[v.Name.StringValue]?.DeepClone(),
        GraphQLStringValue s => (string)s.Value,
        GraphQLIntValue or GraphQLFloatValue => JsonNode.Parse(value is GraphQLIntValue i ? (string)i.Value : (string)((GraphQLFloatValue)value).Value),
        GraphQLBooleanValue b => b.BoolValue,
        GraphQLEnumValue e => e.Name.StringValue,
        GraphQLListValue l => new JsonArray((l.Values ?? []).Select(x => Value(x, variables)).ToArray()),
        GraphQLObjectValue o => new JsonObject((o.Fields ?? []).Select(f => KeyValuePair.Create(f.Name.StringValue, Value(f.Value, variables)))),
        _ => null
    };
}
