// Stands in for the game's servers: what the operator publishes, read from the content folder — the legal
// documents, the rulebook, the website's news posts, the starter inventory and the card art the CDN serves.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Badlands.Servers;

/// <summary>A published legal document: its version is the start of its text's SHA-256, so any edit is a new version.</summary>
internal sealed record Published(string Body, string Version);

/// <summary>What a new account owns.</summary>
internal sealed record Starter(int Runestones, List<string> Sleeves, List<string> Playmats, List<string> Arenas, List<string> Avatars);

internal sealed class Content(string folder)
{
    public string Folder { get; } = folder;

    /// <summary>`legal/terms.md` or `legal/privacy.md`; null while it is not published.</summary>
    public Published? LegalOrNull(string document)
    {
        string file = Path.Combine(Folder, "legal", document + ".md");
        if (!File.Exists(file)) return null;
        string body = File.ReadAllText(file);
        return new Published(body, Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(body)))[..12]);
    }

    public Published Legal(string document) => LegalOrNull(document) ?? throw new Refusal(Badlands.WebClient.WebRefusal.LegalNotPublished);

    /// <summary>`rulebook.{language}.md`, else `rulebook.md`; null while neither is published.</summary>
    public string? Rulebook(string? language)
    {
        foreach (string name in language == null ? ["rulebook.md"] : new[] { "rulebook." + language + ".md", "rulebook.md" })
        {
            string file = Path.Combine(Folder, name);
            if (File.Exists(file)) return File.ReadAllText(file);
        }
        return null;
    }

    public Starter Starter()
    {
        var read = JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, "starter.json")))!.AsObject();
        List<string> Names(string key) => World.Strings(read[key]);
        return new Starter(read["runestones"]!.GetValue<int>(), Names("sleeves"), Names("playmats"), Names("arenas"), Names("avatars"));
    }

    /// <summary>
    /// The latest post of `news/{id}.{lang}.md` for the language (else its language's base, else English), ids
    /// ordered as text; null when there is none. The post is read as markdown: `# title`, then the body's
    /// paragraphs and its own `- notes`, then `## section`s of `### group`s of `- notes`.
    /// </summary>
    public JsonObject? LatestNews(string? language)
    {
        string folder = Path.Combine(Folder, "news");
        if (!Directory.Exists(folder)) return null;
        var posts = Directory.GetFiles(folder, "*.md")
            .Select(file => Path.GetFileNameWithoutExtension(file))
            .Select(name => (Id: name[..Math.Max(0, name.LastIndexOf('.'))], Lang: name[(name.LastIndexOf('.') + 1)..]))
            .Where(post => post.Id.Length > 0).ToList();
        foreach (string wanted in new[] { language, language?.Split('-')[0], "en" }.OfType<string>().Where(each => each.Length > 0).Distinct())
        {
            var latest = posts.Where(post => string.Equals(post.Lang, wanted, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(post => post.Id, StringComparer.Ordinal).FirstOrDefault();
            if (latest.Id != null) return Post(latest.Id, latest.Lang, File.ReadAllLines(Path.Combine(folder, latest.Id + "." + latest.Lang + ".md")));
        }
        return null;
    }

    private static JsonObject Post(string id, string lang, string[] lines)
    {
        string title = "";
        var body = new List<string>();
        var notes = new JsonArray();
        var sections = new JsonArray();
        JsonArray? groups = null, groupNotes = null;
        foreach (string raw in lines)
        {
            string line = raw.TrimEnd();
            if (line.StartsWith("### ", StringComparison.Ordinal) && groups != null)
            {
                groupNotes = [];
                groups.Add(new JsonObject { ["name"] = line[4..], ["notes"] = groupNotes });
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                groups = [];
                groupNotes = null;
                sections.Add(new JsonObject { ["label"] = line[3..], ["groups"] = groups });
            }
            else if (line.StartsWith("# ", StringComparison.Ordinal)) title = line[2..];
            else if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                if (groupNotes != null) groupNotes.Add(line[2..]);
                else if (groups == null) notes.Add(line[2..]);
            }
            else if (groups == null && (line.Length > 0 || body.Count > 0)) body.Add(line);
        }
        return new JsonObject
        {
            ["id"] = id,
            ["lang"] = lang,
            ["title"] = title,
            ["body"] = string.Join("\n", body).Trim(),
            ["notes"] = notes,
            ["sections"] = sections,
        };
    }

    /// <summary>The card art the CDN serves: every PNG in `art/`, named by its file name (a face name such as
    /// `BS-001-low`).</summary>
    public IReadOnlyDictionary<string, byte[]> Art()
    {
        string folder = Path.Combine(Folder, "art");
        if (!Directory.Exists(folder)) return new Dictionary<string, byte[]>();
        return Directory.GetFiles(folder, "*.png").Order(StringComparer.Ordinal)
            .ToDictionary(file => Path.GetFileNameWithoutExtension(file), File.ReadAllBytes, StringComparer.Ordinal);
    }
}
