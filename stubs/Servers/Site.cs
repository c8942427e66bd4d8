// Stands in for the game's servers: the website's news route, the card-art CDN and the release origin and CDN,
// all on the web port.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Badlands.Servers;

internal static class Site
{
    public static void Map(WebApplication app, Content content, Releases releases)
    {
        app.MapGet("/api/news/latest", (string? lang) =>
            content.LatestNews(lang) is { } post ? Results.Text(post.ToJsonString(), "application/json") : Results.NotFound());

        app.MapGet("/art/manifest.json", () =>
        {
            var art = content.Art();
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
            content.Art().TryGetValue(name, out var bytes) ? Results.Bytes(bytes, "image/png") : Results.NotFound());

        app.MapGet("/releases/{platform}/release.json", (string platform) =>
            releases.Origin("releases/" + platform + "/release.json") is { } envelope ? Results.Bytes(envelope, "application/json") : Results.NotFound());
        app.MapGet("/releases/{platform}/{file}", (string platform, string file) =>
            releases.Cdn("releases/" + platform + "/" + file) is { } package ? Results.Bytes(package, "application/octet-stream") : Results.NotFound());
        app.MapGet("/downloads/{file}", (string file) =>
            releases.Cdn("downloads/" + file) is { } package ? Results.Bytes(package, "application/zip") : Results.NotFound());
    }
}
