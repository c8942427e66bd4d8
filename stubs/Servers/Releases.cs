// Stands in for the game's servers: the release origin and its CDN. The stand-in holds no private key for the
// release keys the game and the launcher embed, so it signs each feed with a throwaway key made at start — one no
// client accepts — and every update check ends in the client's own verification refusal.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Badlands.Servers;

internal sealed class Releases
{
    private const string Build = "0.0.0-standin";

    /// <summary>Signed envelopes by origin object, and package bytes by CDN object.</summary>
    private readonly Dictionary<string, byte[]> origin = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> cdn = new(StringComparer.Ordinal);

    public Releases(Content content, Action<string> log)
    {
        using var key = RSA.Create(3072);
        byte[] package = Package(content);
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(package));

        string windowsFile = "BadlandsTCG-" + Build + "-full.nupkg";
        cdn["releases/windows/" + windowsFile] = package;
        origin["releases/windows/release.json"] = Envelope(key, new JsonObject
        {
            ["Assets"] = new JsonArray(new JsonObject
            {
                ["PackageId"] = "BadlandsTCG",
                ["Version"] = Build,
                ["Type"] = "Full",
                ["FileName"] = windowsFile,
                ["SHA1"] = Convert.ToHexString(SHA1.HashData(package)),
                ["SHA256"] = Convert.ToHexString(SHA256.HashData(package)),
                ["Size"] = package.Length,
                ["NotesMarkdown"] = "",
                ["NotesHTML"] = "",
            }),
        });

        string macObject = "releases/macos/" + sha256 + ".zip";
        cdn[macObject] = package;
        cdn["downloads/BadlandsTCG-macOS.zip"] = package;
        origin["releases/macos/release.json"] = Envelope(key, Platform("zip", macObject, sha256, package.Length));

        string apkObject = "releases/android/BadlandsTCG-" + Build + ".apk";
        cdn[apkObject] = package;
        origin["releases/android/release.json"] = Envelope(key, Platform("apk", apkObject, sha256, package.Length));

        log("[releases] feeds signed with a throwaway key made at start, which no client embeds: update checks end refused");
    }

    public byte[]? Origin(string path) => origin.GetValueOrDefault(path);

    public byte[]? Cdn(string path) => cdn.GetValueOrDefault(path);

    private static JsonObject Platform(string kind, string path, string sha256, long bytes) => new()
    {
        ["format"] = 1,
        ["build"] = Build,
        ["versionCode"] = 1,
        [kind] = new JsonObject { ["object"] = path, ["sha256"] = sha256, ["bytes"] = bytes },
    };

    /// <summary>`{"payload","signature"}`: PKCS#1 v1.5 over SHA-256 of the payload bytes.</summary>
    private static byte[] Envelope(RSA key, JsonObject payload)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        byte[] signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["payload"] = Convert.ToBase64String(bytes),
            ["signature"] = Convert.ToBase64String(signature),
        }.ToJsonString());
    }

    /// <summary>The one package every platform's feed names: a zip saying what it is.</summary>
    private static byte[] Package(Content content)
    {
        using var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry("README.txt");
            entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var writer = new StreamWriter(entry.Open());
            writer.Write("A release package announced by the stand-in servers (content: " + content.Folder + "). No client installs it: its feed is not signed with a release key.");
        }
        return bytes.ToArray();
    }
}
