// Stand-in for an Elasticsearch 7.17 node: HTTP on loopback, documents in memory, the requests that NEST 7.17 sends for this module.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Elasticsearch.StandIn
{
    public sealed class ElasticsearchNode : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, List<(string Id, JsonObject Source)>> _indices = new Dictionary<string, List<(string, JsonObject)>>();

        public string Url { get; }

        public ElasticsearchNode(string url = null)
        {
            Url = url ?? $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url.EndsWith("/") ? Url : Url + "/");
            _listener.Start();
            _ = Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            using var node = new ElasticsearchNode(args.Length > 0 ? args[0] : "http://127.0.0.1:9200/");
            Console.WriteLine($"Elasticsearch stand-in listening on {node.Url}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => _listener.Close();

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                int status;
                JsonNode answer;
                try
                {
                    lock (_indices)
                    {
                        (status, answer) = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath.Trim('/').Split('/'), body);
                    }
                }
                catch (Exception e)
                {
                    (status, answer) = (400, new JsonObject { ["error"] = new JsonObject { ["type"] = "parsing_exception", ["reason"] = e.Message }, ["status"] = 400 });
                }
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=UTF-8";
                context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private (int, JsonNode) Handle(string method, string[] path, string body)
        {
            if (path.Length == 1 && path[0] == "")
            {
                return (200, new JsonObject
                {
                    ["name"] = "stand-in",
                    ["cluster_name"] = "elasticsearch",
                    ["version"] = new JsonObject { ["number"] = "7.17.5", ["build_flavor"] = "default", ["lucene_version"] = "8.11.1" },
                    ["tagline"] = "You Know, for Search"
                });
            }
            if (path[^1] == "_bulk")
            {
                return Bulk(path.Length > 1 ? path[0] : null, body);
            }
            var index = path[0];
            _indices.TryGetValue(index, out var docs);
            if (path.Length == 3 && path[1] == "_doc" && method != "DELETE")
            {
                // Any request to index/_doc/id other than DELETE is stored as a write of its body.
                // A GET fails on its empty body and returns 400, whereas Elasticsearch returns the
                // document. A replaced document still reports result created and version 1, where
                // Elasticsearch reports updated and a higher version.
                return (Store(index, path[2], JsonNode.Parse(body).AsObject()) ? 201 : 200, Result(index, path[2], "created"));
            }
            if (docs == null)
            {
                // A request on an index with no documents, such as PUT index, gets 404 here,
                // whereas Elasticsearch creates the index. Once the index exists, a path with one
                // part returns 400 here.
                return (404, new JsonObject { ["error"] = new JsonObject { ["type"] = "index_not_found_exception", ["reason"] = $"no such index [{index}]" }, ["status"] = 404 });
            }
            var request = string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body).AsObject();
            var matches = docs.Where(x => Matches(request["query"], x.Source)).ToList();
            switch (path[1])
            {
                case "_doc":
                    var removed = docs.RemoveAll(x => x.Id == path[2]);
                    return (removed > 0 ? 200 : 404, Result(index, path[2], removed > 0 ? "deleted" : "not_found"));
                case "_delete_by_query":
                    docs.RemoveAll(x => matches.Contains(x));
                    return (200, new JsonObject { ["took"] = 1, ["timed_out"] = false, ["total"] = matches.Count, ["deleted"] = matches.Count, ["failures"] = new JsonArray() });
                case "_count":
                    return (200, new JsonObject { ["count"] = matches.Count, ["_shards"] = Shards() });
                default:
                    return (200, Search(index, request, matches));
            }
        }

        /// <summary>
        /// Stored documents can be searched at once, with no refresh interval as in Elasticsearch.
        /// </summary>
        private bool Store(string index, string id, JsonObject source)
        {
            if (!_indices.TryGetValue(index, out var docs))
            {
                _indices[index] = docs = new List<(string, JsonObject)>();
            }
            var position = docs.FindIndex(x => x.Id == id);
            if (position >= 0)
            {
                docs[position] = (id, source);
                return false;
            }
            docs.Add((id, source));
            return true;
        }

        private (int, JsonNode) Bulk(string defaultIndex, string body)
        {
            var items = new JsonArray();
            var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Every action line is paired with the next line and that line is stored as the
            // source, whatever the action. In Elasticsearch a delete action has no source line and
            // an update wraps its source in doc. errors is always false here.
            for (var i = 0; i + 1 < lines.Length; i += 2)
            {
                var action = JsonNode.Parse(lines[i]).AsObject().First();
                var index = (string)action.Value["_index"] ?? defaultIndex;
                var id = (string)action.Value["_id"] ?? Guid.NewGuid().ToString("N");
                var created = Store(index, id, JsonNode.Parse(lines[i + 1]).AsObject());
                var item = Result(index, id, created ? "created" : "updated");
                item["status"] = created ? 201 : 200;
                items.Add(new JsonObject { [action.Key] = item });
            }
            return (200, new JsonObject { ["took"] = 1, ["errors"] = false, ["items"] = items });
        }

        private static JsonObject Result(string index, string id, string result)
        {
            return new JsonObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = id, ["_version"] = 1, ["result"] = result, ["_shards"] = Shards(), ["_seq_no"] = 0, ["_primary_term"] = 1 };
        }

        private static JsonObject Shards() => new JsonObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 };

        private static JsonObject Search(string index, JsonObject request, List<(string Id, JsonObject Source)> matches)
        {
            IEnumerable<(string Id, JsonObject Source)> sorted = matches;
            if (request["sort"] is JsonArray sorts)
            {
                foreach (var sort in sorts.Reverse())
                {
                    var (field, descending) = SortField(sort);
                    var ordered = sorted.ToList();
                    // A stable sort with the missing values last, in either direction.
                    sorted = ordered.Select((x, i) => (x, i, value: Values(x.Source, field).FirstOrDefault()))
                        .OrderBy(x => x.value == null ? 1 : 0)
                        .ThenBy(x => x.value, Comparer<JsonNode>.Create((a, b) => a == null || b == null ? 0 : (descending ? -1 : 1) * Compare(a, b)))
                        .ThenBy(x => x.i)
                        .Select(x => x.x);
                }
            }
            var from = (int?)request["from"] ?? 0;
            var size = (int?)request["size"] ?? 10;
            var hits = new JsonArray();
            foreach (var doc in sorted.Skip(from).Take(size))
            {
                // Every hit scores 1.0, and without a sort the hits keep insertion order, whereas
                // Elasticsearch orders them by relevance.
                hits.Add(new JsonObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = doc.Id, ["_score"] = 1.0, ["_source"] = doc.Source.DeepClone() });
            }
            return new JsonObject
            {
                ["took"] = 1,
                ["timed_out"] = false,
                ["_shards"] = Shards(),
                ["hits"] = new JsonObject { ["total"] = new JsonObject { ["value"] = matches.Count, ["relation"] = "eq" }, ["max_score"] = 1.0, ["hits"] = hits }
            };
        }

        private static (string, bool) SortField(JsonNode sort)
        {
            if (sort is JsonValue)
            {
                return ((string)sort, false);
            }
            var entry = sort.AsObject().First();
            var order = entry.Value is JsonObject options ? (string)options["order"] : (string)entry.Value;
            return (entry.Key, order == "desc");
        }

        private static bool Matches(JsonNode query, JsonObject source)
        {
            if (query == null)
            {
                return true;
            }
            var clause = query.AsObject().First();
            var body = clause.Value;
            switch (clause.Key)
            {
                case "match_all":
                    return true;
                case "bool":
                    var must = Clauses(body["must"]).Concat(Clauses(body["filter"]));
                    var should = Clauses(body["should"]).ToList();
                    var required = body["minimum_should_match"] != null
                        ? MinimumShouldMatch(body["minimum_should_match"], should.Count)
                        : (should.Count > 0 && body["must"] == null && body["filter"] == null ? 1 : 0);
                    return must.All(x => Matches(x, source))
                        && !Clauses(body["must_not"]).Any(x => Matches(x, source))
                        && should.Count(x => Matches(x, source)) >= required;
                case "nested":
                    var path = (string)body["path"];
                    return Values(source, path).Where(x => x != null).Any(element => Matches(body["query"], WithElement(source, path, element)));
                case "exists":
                    return Values(source, (string)body["field"]).Any(x => x != null);
            }
            var field = body.AsObject().First(x => !x.Key.StartsWith("_") && x.Key != "boost");
            var options = field.Value as JsonObject;
            var values = Values(source, field.Key).Where(x => x != null).ToList();
            var exact = field.Key.EndsWith(".keyword");
            switch (clause.Key)
            {
                case "term":
                    var term = options != null ? options["value"] : field.Value;
                    return values.Any(x => TermMatches(x, term, exact));
                case "terms":
                    return field.Value.AsArray().Any(t => values.Any(x => TermMatches(x, t, exact)));
                case "match":
                    var text = options != null ? options["query"] : field.Value;
                    return TextMatches(values, Text(text), options?["minimum_should_match"], false);
                case "multi_match":
                    return body["fields"].AsArray().Select(x => ((string)x).Split('^')[0])
                        .Any(f => TextMatches(Values(source, f).Where(x => x != null).ToList(), (string)body["query"], body["minimum_should_match"], (string)body["type"] == "bool_prefix"));
                case "range":
                    return values.Any(x => options.All(o => !Bounds.ContainsKey(o.Key) || Bounds[o.Key](Compare(x, o.Value))));
                case "wildcard":
                    var pattern = "^" + Regex.Escape(Text(options != null ? options["value"] : field.Value)).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    return values.Any(x => (exact || x.GetValueKind() != JsonValueKind.String ? new List<string> { Text(x) } : Tokens(Text(x))).Any(t => Regex.IsMatch(t, pattern)));
            }
            // Query types not handled above come back as a 400 parsing_exception here, while
            // Elasticsearch accepts many more.
            throw new NotSupportedException($"query [{clause.Key}]");
        }

        private static readonly Dictionary<string, Func<int, bool>> Bounds = new Dictionary<string, Func<int, bool>>
        {
            ["gt"] = c => c > 0,
            ["gte"] = c => c >= 0,
            ["lt"] = c => c < 0,
            ["lte"] = c => c <= 0
        };

        private static IEnumerable<JsonNode> Clauses(JsonNode node)
        {
            return node == null ? Enumerable.Empty<JsonNode>() : node is JsonArray array ? array : new[] { node };
        }

        private static int MinimumShouldMatch(JsonNode value, int optional)
        {
            var text = Text(value);
            if (!text.EndsWith("%"))
            {
                var count = int.Parse(text, CultureInfo.InvariantCulture);
                return count < 0 ? optional + count : count;
            }
            var percent = double.Parse(text.TrimEnd('%'), CultureInfo.InvariantCulture);
            var rounded = (int)Math.Floor(optional * Math.Abs(percent) / 100);
            return percent < 0 ? optional - rounded : rounded;
        }

        private static bool TermMatches(JsonNode stored, JsonNode term, bool exact)
        {
            if (stored.GetValueKind() != JsonValueKind.String)
            {
                return !exact && Compare(stored, term) == 0;
            }
            return exact ? Text(stored) == Text(term) : Tokens(Text(stored)).Contains(Text(term));
        }

        private static bool TextMatches(List<JsonNode> values, string query, JsonNode minimumShouldMatch, bool lastAsPrefix)
        {
            var terms = Tokens(query);
            if (terms.Count == 0)
            {
                return false;
            }
            var tokens = values.SelectMany(x => x.GetValueKind() == JsonValueKind.String ? Tokens(Text(x)) : new List<string> { Text(x).ToLowerInvariant() }).ToList();
            var matched = terms.Select((t, i) => lastAsPrefix && i == terms.Count - 1 ? tokens.Any(x => x.StartsWith(t)) : tokens.Contains(t)).Count(x => x);
            var required = minimumShouldMatch == null ? 1 : Math.Max(MinimumShouldMatch(minimumShouldMatch, terms.Count), 1);
            return matched >= required;
        }

        // The standard analyzer with lowercase and ASCII folding.
        private static List<string> Tokens(string text)
        {
            var folded = new string(text.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();
            return Regex.Split(folded, "[^\\p{L}\\p{N}_]+").Where(x => x.Length > 0).ToList();
        }

        private static string Text(JsonNode node)
        {
            return node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? (string)value : node?.ToJsonString();
        }

        // Numbers and booleans by value, then dates, then strings.
        private static int Compare(JsonNode a, JsonNode b)
        {
            string x = Text(a), y = Text(b);
            if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var dx) && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var dy))
            {
                return dx.CompareTo(dy);
            }
            if (DateTime.TryParse(x, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var tx) && DateTime.TryParse(y, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var ty))
            {
                return tx.CompareTo(ty);
            }
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase) == 0 && (a.GetValueKind() != JsonValueKind.String || b.GetValueKind() != JsonValueKind.String)
                ? 0
                : string.CompareOrdinal(x, y);
        }

        // The values at a dotted path; an array stands for each of its elements. A ".keyword" suffix names the field itself.
        private static List<JsonNode> Values(JsonNode node, string path)
        {
            var current = new List<JsonNode> { node };
            var parts = path.EndsWith(".keyword") ? path[..^8].Split('.') : path.Split('.');
            foreach (var part in parts)
            {
                current = current.OfType<JsonObject>().Select(x => x[part]).SelectMany(x => x is JsonArray array ? array.AsEnumerable() : new[] { x }).ToList();
            }
            return current;
        }

        private static JsonObject WithElement(JsonObject source, string path, JsonNode element)
        {
            var copy = source.DeepClone().AsObject();
            var parts = path.Split('.');
            var parent = parts[..^1].Aggregate((JsonNode)copy, (node, part) => node?[part]) as JsonObject;
            if (parent != null)
            {
                parent[parts[^1]] = element.DeepClone();
            }
            return copy;
        }
    }
}
