/*
 * Stands in for the remote graph service: its in-memory state. Each source keeps a current slot,
 * and during a smooth rebuild a new one (and after a switch the old one); a slot holds the content
 * types, property types, languages and the documents by _id. Stream requests (NDJSON:
 * action line, then the document or the paths) are applied at once and leave one journal each;
 * a document larger than MaxDocumentBytes is rejected with status 413 in the journal;
 * job results list journals and get their status from them. One lock guards everything.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GraphService;

public sealed class Slot
{
    public JsonObject ContentTypes { get; set; } = [];
    public JsonObject PropertyTypes { get; set; } = [];
    public JsonNode? Languages { get; set; }
    public Dictionary<string, JsonObject> Documents { get; } = [];
}

public sealed class GraphStore
{
    private sealed class Source
    {
        public Slot Current = new();
        public Slot? New, Old;
    }

    private readonly Dictionary<string, Source> _sources = [];
    private readonly Dictionary<string, JsonObject> _journals = [];
    private readonly Dictionary<string, List<string>> _jobs = [];

    /// <summary>The largest document, in bytes of JSON, that the service indexes.</summary>
    public const int MaxDocumentBytes = 1 << 20;

    public object Gate { get; } = new();
    public List<JsonNode?> ClientLogs { get; } = [];
    public Dictionary<string, JsonObject> Operations { get; } = [];

    /// <summary>The slot of a source; the new one is made on first use, as the rebuild writes to it.</summary>
    public Slot Slot(string source, bool useNew)
    {
        if (!_sources.TryGetValue(source, out var s))
        {
            _sources[source] = s = new Source();
        }

        return useNew ? s.New ??= new Slot() : s.Current;
    }

    public bool Exists(string source) => _sources.TryGetValue(source, out var s) && s.Current.ContentTypes.Count + s.Current.PropertyTypes.Count > 0;

    /// <summary>Smooth-rebuild slot changes, applied to every source.</summary>
    public void Deploy(JsonNode? languages)
    {
        Slot("default", false);
        foreach (var s in _sources.Values)
        {
            s.New = new Slot { Languages = languages?.DeepClone() };
        }
    }

    public void UseNew()
    {
        foreach (var s in _sources.Values.Where(s => s.New is not null))
        {
            (s.Old, s.Current, s.New) = (s.Current, s.New!, null);
        }
    }

    public void Abandon()
    {
        foreach (var s in _sources.Values)
        {
            s.New = null;
        }
    }

    public void UseOld()
    {
        foreach (var s in _sources.Values.Where(s => s.Old is not null))
        {
            (s.Current, s.Old, s.New) = (s.Old!, s.Current, null);
        }
    }

    /// <summary>Full sync replaces the slot's types; a partial one merges them by name.</summary>
    public void SaveTypes(Slot slot, JsonObject model, bool full)
    {
        if (full)
        {
            slot.ContentTypes = [];
            slot.PropertyTypes = [];
        }

        foreach (var kind in new[] { "contentTypes", "propertyTypes" })
        {
            var target = kind == "contentTypes" ? slot.ContentTypes : slot.PropertyTypes;
            foreach (var (name, type) in model[kind] as JsonObject ?? [])
            {
                target[name] = type?.DeepClone();
            }
        }

        slot.Languages = model["languages"]?.DeepClone() ?? slot.Languages;
    }

    /// <summary>Each type's property names, its bases' (contentType list or base) included.</summary>
    public static JsonObject Schema(Slot slot)
    {
        HashSet<string> Properties(string name, HashSet<string> seen)
        {
            var type = slot.ContentTypes[name] ?? slot.PropertyTypes[name];
            var names = new HashSet<string>((type?["properties"] as JsonObject ?? []).Select(p => p.Key));
            var bases = type?["contentType"] is JsonArray list ? list.Select(b => (string?)b) : [(string?)type?["base"]];
            foreach (var b in bases.OfType<string>().Where(seen.Add))
            {
                names.UnionWith(Properties(b, seen));
            }

            return names;
        }

        JsonObject Of(JsonObject types) => new(types.Select(t => KeyValuePair.Create(t.Key, (JsonNode?)new JsonArray(Properties(t.Key, [t.Key]).Select(p => (JsonNode?)p).ToArray()))));
        return new JsonObject { ["contentTypes"] = Of(slot.ContentTypes), ["propertyTypes"] = Of(slot.PropertyTypes) };
    }

    /// <summary>Drops a language from the slot, with its documents.</summary>
    public static void CloseLanguage(Slot slot, string language)
    {
        bool Same(string? locale) => string.Equals(locale, language, StringComparison.OrdinalIgnoreCase);
        slot.Languages = new JsonArray((slot.Languages as JsonArray ?? []).Where(l => !Same((string?)l)).Select(l => l?.DeepClone()).ToArray());
        foreach (var id in slot.Documents.Where(d => Same((string?)d.Value["_metadata"]?["locale"])).Select(d => d.Key).ToList())
        {
            slot.Documents.Remove(id);
        }
    }

    /// <summary>Applies one stream request and returns its journal id.</summary>
    public string Stream(string source, string body)
    {
        var started = DateTime.UtcNow;
        var items = new JsonArray();
        var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < lines.Length; i++)
        {
            JsonObject? action = null, next = null;
            try
            {
                action = JsonNode.Parse(lines[i]) as JsonObject;
                var (kind, meta) = action?.Count == 1 ? action.First() : throw new JsonException("An action line holds one key.");
                var slot = Slot(source, (string?)meta?["version"] == "new");
                var hard = (bool?)meta?["_hardDeleted"] == true;
                if (kind is "index" or "delete_by_paths")
                {
                    next = JsonNode.Parse(lines[++i]) as JsonObject ?? throw new JsonException("The line after an action is an object.");
                }

                items.Add(kind switch
                {
                    "index" => Index(slot, (string?)meta?["_id"], next!),
                    "delete" => Delete(slot, (string?)meta?["_id"], hard),
                    "delete_by_paths" => DeleteByPaths(slot, next!, hard),
                    _ => throw new JsonException($"Unknown action '{kind}'.")
                });
            }
            catch (Exception ex) when (ex is JsonException or IndexOutOfRangeException or InvalidOperationException)
            {
                items.Add(new JsonObject
                {
                    ["message"] = ex.Message,
                    ["index"] = new JsonObject { ["_index"] = source, ["_id"] = (string?)(action?.FirstOrDefault().Value as JsonObject)?["_id"] ?? "", ["Status"] = 400, ["Error"] = new JsonObject { ["Type"] = "parse_error", ["Reason"] = ex.Message } }
                });
            }
        }

        var id = Guid.NewGuid().ToString("N");
        var errors = items.Any(x => x!.AsObject().Any(p => (int?)(p.Value as JsonObject)?["Status"] >= 400));
        _journals[id] = new JsonObject
        {
            ["took"] = (int)(DateTime.UtcNow - started).TotalMilliseconds,
            ["errors"] = errors,
            ["status"] = errors ? "Error" : "Success",
            ["items"] = items
        };
        return "stream/" + id;
    }

    private static JsonObject Index(Slot slot, string? id, JsonObject document)
    {
        if (string.IsNullOrEmpty(id))
        {
            throw new JsonException("An index action needs an _id.");
        }

        if (Encoding.UTF8.GetByteCount(document.ToJsonString()) > MaxDocumentBytes)
        {
            return new JsonObject { ["index"] = new JsonObject { ["_index"] = "default", ["_id"] = id, ["Status"] = 413, ["Error"] = new JsonObject { ["Type"] = "document_too_large", ["Reason"] = $"The document is larger than {MaxDocumentBytes} bytes." } } };
        }

        document["_id"] = id;
        slot.Documents.TryGetValue(id, out var old);
        slot.Documents[id] = document;
        var (status, result) = old is null ? (201, "created") : JsonNode.DeepEquals(old, document) ? ((int?)null, "noop") : (200, "updated");
        return new JsonObject { ["index"] = new JsonObject { ["_index"] = "default", ["_id"] = id, ["Status"] = status, ["Result"] = result } };
    }

    /// <summary>A hard delete removes the document; otherwise it stays as a tombstone marked _deleted.</summary>
    private static JsonObject Delete(Slot slot, string? id, bool hard)
    {
        var result = id is null || !slot.Documents.TryGetValue(id, out var document) ? "not_found" : hard ? "deleted" : "created";
        if (result == "deleted")
        {
            slot.Documents.Remove(id!);
        }
        else if (result == "created")
        {
            slot.Documents[id!]["_deleted"] = true;
        }

        return new JsonObject { ["delete"] = new JsonObject { ["_index"] = "default", ["_id"] = id, ["Status"] = 200, ["Result"] = result } };
    }

    /// <summary>Deletes the documents whose value at each [path, value] pair of "paths" matches.</summary>
    private static JsonObject DeleteByPaths(Slot slot, JsonObject paths, bool hard)
    {
        var pairs = (paths["paths"] as JsonArray ?? throw new JsonException("delete_by_paths needs paths.")).Select(p => ((string?)p?[0] ?? "", (string?)p?[1])).ToList();
        var matches = slot.Documents.Values.Where(d => pairs.All(p =>
            string.Equals(p.Item1.Split('.').Aggregate((JsonNode?)d, (n, k) => n?[k])?.ToString(), p.Item2, StringComparison.OrdinalIgnoreCase))).ToList();
        foreach (var document in matches)
        {
            if (hard)
            {
                slot.Documents.Remove((string)document["_id"]!);
            }
            else
            {
                document["_deleted"] = true;
            }
        }

        return new JsonObject { ["delete_by_query"] = new JsonObject { ["Status"] = 200, ["Total"] = matches.Count, ["Updated"] = hard ? 0 : matches.Count, ["Noops"] = 0, ["VersionConflicts"] = 0, ["TimedOut"] = false, ["Failures"] = new JsonArray() } };
    }

    public JsonObject? Journal(string id) => _journals.GetValueOrDefault(id.Replace("stream/", ""));

    /// <summary>Adds the result's journals to the job (a resend adds only the new ones).</summary>
    public string PushJob(JsonObject result)
    {
        var id = (string?)result["id"] is { Length: > 0 } jobId ? jobId : throw new JsonException("A job result needs an id.");
        var journals = _jobs.TryGetValue(id, out var list) ? list : _jobs[id] = [];
        foreach (var journal in (result["details"] as JsonArray ?? []).Select(d => ((string?)d?["id"])?.Replace("stream/", "")).OfType<string>())
        {
            if (!journals.Contains(journal))
            {
                journals.Add(journal);
            }
        }

        return id;
    }

    public JsonObject? Job(string id) => _jobs.TryGetValue(id, out var journals)
        ? new JsonObject { ["id"] = id, ["details"] = new JsonArray(journals.Select(j => (JsonNode?)new JsonObject { ["id"] = j, ["status"] = JournalStatus(j) }).ToArray()) }
        : null;

    /// <summary>Journals are applied when received, so a job has finished once it is pushed.</summary>
    public JsonObject? JobStatus(string id)
    {
        if (!_jobs.TryGetValue(id, out var journals))
        {
            return null;
        }

        var failing = journals.Where(j => JournalStatus(j) != "Success").ToList();
        return new JsonObject
        {
            ["id"] = id,
            ["status"] = failing.Count == 0 ? "Done" : "Error",
            ["totalJournalIds"] = journals.Count,
            ["succeededJournalIds"] = journals.Count - failing.Count,
            ["failedJournalIds"] = failing.Count,
            ["queuedJournalIds"] = 0,
            ["failingJournals"] = new JsonArray(failing.Select(j => (JsonNode?)j).ToArray())
        };
    }

    private string JournalStatus(string id) => (string?)Journal(id)?["status"] ?? "Unknown";
}
