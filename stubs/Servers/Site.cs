// Stands in for the game's servers: the website's news route, the card-art CDN (the content folder's art, else plain
// placeholder faces) and the release origin and CDN, all on the web port.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Badlands.Servers;

internal static class Site
{
    public static void Map(WebApplication app, Content content, Releases releases, EngineHost engine)
    {
        // The content folder's art; with none there, a plain placeholder face per printing and tier.
        var placeholders = new Lazy<IReadOnlyDictionary<string, byte[]>>(() => Placeholders(engine));
        IReadOnlyDictionary<string, byte[]> Art() => content.Art() is { Count: > 0 } art ? art : placeholders.Value;

        app.MapGet("/api/news/latest", (string? lang) =>
            content.LatestNews(lang) is { } post ? Results.Text(post.ToJsonString(), "application/json") : Results.NotFound());

        app.MapGet("/art/manifest.json", () =>
        {
            var art = Art();
            var faces = new JsonArray();
            var all = new List<byte>();
            foreach (var (name, bytes) in art)
            {
                string sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
                faces.Add(new JsonObject { ["name"] = name, ["object"] = "art/faces/" + name + ".png", ["sha256"] = sha256, ["bytes"] = bytes.Length });
                all.AddRange(System.Text.Encoding.UTF8.GetBytes(name + sha256));
            }
            // The version follows the faces, so the same art is the same version on every start.
            int version = Math.Max(1, BitConverter.ToInt32(SHA256.HashData(all.ToArray()), 0) & int.MaxValue);
            return Results.Text(new JsonObject { ["format"] = 1, ["version"] = version, ["faces"] = faces }.ToJsonString(), "application/json");
        });
        app.MapGet("/art/faces/{name}.png", (string name) =>
            Art().TryGetValue(name, out var bytes) ? Results.Bytes(bytes, "image/png") : Results.NotFound());

        app.MapGet("/releases/{platform}/release.json", (string platform) =>
            releases.Origin("releases/" + platform + "/release.json") is { } envelope ? Results.Bytes(envelope, "application/json") : Results.NotFound());
        app.MapGet("/releases/{platform}/{file}", (string platform, string file) =>
            releases.Cdn("releases/" + platform + "/" + file) is { } package ? Results.Bytes(package, "application/octet-stream") : Results.NotFound());
        app.MapGet("/downloads/{file}", (string file) =>
            releases.Cdn("downloads/" + file) is { } package ? Results.Bytes(package, "application/zip") : Results.NotFound());
    }

    /// <summary>One plain grey face for every printing at each tier, named by its serial and the tier, as
    /// `001-040-low`.</summary>
    private static IReadOnlyDictionary<string, byte[]> Placeholders(EngineHost engine)
    {
        var faces = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (tier, wide) in new[] { ("low", 48), ("medium", 72), ("high", 96) })
        {
            byte[] face = Png(wide, wide * 4 / 3);
            foreach (var printing in engine.CatalogueNode["printings"]!.AsArray())
                faces[printing!["metadata"]!["serial"]!.GetValue<string>() + "-" + tier] = face;
        }
        return faces;
    }

    /// <summary>An 8-bit RGBA PNG of one grey.</summary>
    private static byte[] Png(int width, int height)
    {
        var rows = new byte[(width * 4 + 1) * height];
        for (int at = 0; at < rows.Length; at++) rows[at] = at % (width * 4 + 1) == 0 ? (byte)0 : at % 4 == 0 ? (byte)255 : (byte)128;
        using var zlib = new MemoryStream();
        using (var deflate = new System.IO.Compression.ZLibStream(zlib, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(rows);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        foreach (var (kind, data) in new[] { ("IHDR", header), ("IDAT", zlib.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            byte[] chunk = [.. System.Text.Encoding.ASCII.GetBytes(kind), .. data];
            uint crc = 0xFFFFFFFF;
            foreach (byte each in chunk)
            {
                crc ^= each;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var length = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            png.Write(length);
            png.Write(chunk);
            var check = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(check, ~crc);
            png.Write(check);
        }
        return png.ToArray();
    }
}
