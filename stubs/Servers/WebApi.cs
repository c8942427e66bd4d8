// Stands in for the game's servers: the web API's routes — every route `WebLink` and `AccountLink` call — and the
// page a provider sign-in opens, which the stand-in answers itself.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Badlands.WebClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Badlands.Servers;

internal static class WebApi
{
    /// <summary>The HTTP status each refusal is answered with.</summary>
    private static readonly Dictionary<string, int> Statuses = new()
    {
        [WebRefusal.Unauthenticated] = 401, [WebRefusal.InvalidCredentials] = 401,
        [WebRefusal.EmailNotVerified] = 403, [WebRefusal.AvatarNotOwned] = 403, [WebRefusal.QueueLocked] = 403,
        [WebRefusal.LegalNotPublished] = 404, [WebRefusal.RulebookNotPublished] = 404, [WebRefusal.NoSeat] = 404,
        [WebRefusal.NoSuchDuel] = 404, [WebRefusal.NoSuchPlayer] = 404, [WebRefusal.NoSuchProvider] = 404,
        [WebRefusal.NoSuchAttempt] = 404, [WebRefusal.NoSuchDeck] = 404, [WebRefusal.NoMatchOffer] = 404,
        [WebRefusal.UsernameTaken] = 409, [WebRefusal.EmailTaken] = 409, [WebRefusal.AlreadySeated] = 409,
        [WebRefusal.CodeAlreadyHeld] = 409, [WebRefusal.DeckLimitReached] = 409,
        [WebRefusal.ResetCodeExpired] = 410, [WebRefusal.ResetCodeUsed] = 410, [WebRefusal.ResetCodeLocked] = 423,
        [WebRefusal.TooManyAttempts] = 429,
    };

    public static void Map(WebApplication app, World world)
    {
        void Route(string method, string path, Func<Call, JsonNode?> handle) => Answer(app, world, method, path, handle);

        // Without a session.
        Route("POST", "/v1/register", call => world.Register(call.Text("username"), call.Text("password"),
            call.Text("email"), call.Text("acceptedTerms"), call.Text("acceptedPrivacy")));
        Route("POST", "/v1/verify", call => Nothing(() => world.Verify(call.Text("username"), call.Text("code"))));
        Route("POST", "/v1/verify/resend", call => Nothing(() => world.ResendVerification(call.Text("username"))));
        Route("GET", "/v1/legal/{document}", call =>
        {
            string document = call.Route("document");
            if (document is not ("terms" or "privacy")) throw new Refusal(WebRefusal.LegalNotPublished);
            var published = world.Content.Legal(document);
            return new JsonObject { ["document"] = document, ["version"] = published.Version, ["body"] = published.Body };
        });
        Route("GET", "/v1/rulebook", call =>
            new JsonObject { ["body"] = world.Content.Rulebook(call.Query("language")) ?? throw new Refusal(WebRefusal.RulebookNotPublished) });
        Route("POST", "/v1/login", call => world.SignIn(call.Text("username"), call.Text("password")));
        Route("POST", "/v1/password/forgot", call => Nothing(() => world.RequestReset(call.Text("email"))));
        Route("POST", "/v1/password/reset", call => world.Reset(call.Text("email"), call.Text("code"), call.Text("password")));
        Route("POST", "/v1/auth/{provider}/begin", call => world.BeginProvider(call.Route("provider")));
        Route("GET", "/v1/auth/attempts/{attempt}", call => world.AttemptState(call.Route("attempt")));
        Route("POST", "/v1/auth/attempts/{attempt}/username", call => world.ChooseUsername(call.Route("attempt"), call.Text("username")));

        // With a session.
        Route("POST", "/v1/logout", call => Nothing(() => { call.Me(); world.SignOut(call.Token); }));
        Route("GET", "/v1/me", call => world.Me(call.Me()));
        Route("POST", "/v1/matchmaking/ranked", call => Nothing(() => world.EnterRanked(call.Me(), call.Optional("cardSetFingerprint"), call.Optional("deck"))));
        Route("DELETE", "/v1/matchmaking/ranked", call => Nothing(() => world.Leave(call.Me())));
        Route("POST", "/v1/matchmaking/ranked/accept", call => Nothing(() => world.Accept(call.Me())));
        Route("POST", "/v1/matchmaking/private", call => world.OpenCode(call.Me(), call.Optional("cardSetFingerprint"), call.Optional("deck")));
        Route("DELETE", "/v1/matchmaking/private", call => Nothing(() => world.CancelCode(call.Me())));
        Route("POST", "/v1/matchmaking/private/redeem", call => Nothing(() =>
            world.RedeemCode(call.Me(), call.Text("code"), call.Optional("cardSetFingerprint"), call.Optional("deck"))));
        Route("GET", "/v1/matchmaking/state", call => world.Matchmaking(call.Me()));
        Route("GET", "/v1/me/seat", call => world.Seat(call.Me()));
        Route("GET", "/v1/me/inventory", call => world.Inventory(call.Me()));
        Route("PUT", "/v1/me/avatar", call => world.WearAvatar(call.Me(), call.Text("avatar")));
        Route("GET", "/v1/me/decks", call => world.Decks(call.Me()));
        Route("PUT", "/v1/me/decks/{id}", call => world.StoreDeck(call.Me(), call.Route("id"), call.Body));
        Route("DELETE", "/v1/me/decks/{id}", call => Nothing(() => world.DeleteDeck(call.Me(), call.Route("id"))));
        Route("PUT", "/v1/me/active-deck", call => Nothing(() => world.ChooseActiveDeck(call.Me(), call.Text("deck"))));
        Route("GET", "/v1/matches", call => { call.Me(); return world.Matches(); });
        Route("GET", "/v1/servers", call => { call.Me(); return world.Servers(); });
        Route("GET", "/v1/population", call => { call.Me(); return world.Population(); });
        Route("GET", "/v1/me/duels", call => world.DuelsOf(call.Me()));
        Route("GET", "/v1/duels/{duel}", call => world.Duel(call.Me(), call.Route("duel")));
        Route("GET", "/v1/players/{username}", call => { call.Me(); return world.PlayerNamed(call.Route("username")); });
        Route("GET", "/v1/leaderboard", call =>
        {
            call.Me();
            string? limit = call.Query("limit");
            return world.Leaderboard(limit == null ? null
                : int.TryParse(limit, out int count) ? count : throw new Refusal(WebRefusal.LimitNotPermitted));
        });

        // The provider's own page: it asks who is signing in (`as`) and confirms that identity for the attempt.
        app.MapGet("/auth/{provider}/authorize", (string provider, string attempt, string? @as) =>
        {
            string page = string.IsNullOrWhiteSpace(@as)
                ? $"<form method=\"get\"><input type=\"hidden\" name=\"attempt\" value=\"{WebUtility.HtmlEncode(attempt)}\">"
                  + $"<label>Your {WebUtility.HtmlEncode(provider)} account <input name=\"as\"></label> <button>Sign in</button></form>"
                : WebUtility.HtmlEncode(world.ConfirmProvider(provider, attempt, @as.Trim()));
            return Results.Content("<!doctype html><title>Sign in</title><p>" + page + "</p>", "text/html");
        });
    }

    private static JsonNode? Nothing(Action act)
    {
        act();
        return null;
    }

    private static void Answer(WebApplication app, World world, string method, string path, Func<Call, JsonNode?> handle) =>
        app.MapMethods(path, [method], async (HttpContext context) =>
        {
            JsonObject? body = null;
            if (context.Request.ContentLength > 0 || context.Request.Headers.TransferEncoding.Count > 0)
            {
                try { body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject; }
                catch (JsonException) { body = null; }
            }
            JsonNode? answer;
            try
            {
                answer = handle(new Call(context, body, world));
            }
            catch (Refusal refused)
            {
                context.Response.StatusCode = Statuses.GetValueOrDefault(refused.Code, 400);
                await context.Response.WriteAsJsonAsync(new JsonObject { ["error"] = refused.Code });
                return;
            }
            if (answer == null)
            {
                context.Response.StatusCode = 204;
                return;
            }
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(answer.ToJsonString());
        });

    /// <summary>One request: its body, path, query and bearer.</summary>
    private sealed class Call(HttpContext context, JsonObject? body, World world)
    {
        public JsonObject? Body => body;

        public string Token => context.Request.Headers.Authorization.ToString()["Bearer ".Length..];

        public Account Me() => world.Signed(context.Request.Headers.Authorization.FirstOrDefault());

        public string Text(string name) => Optional(name) ?? "";

        public string? Optional(string name) =>
            body?[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

        public string Route(string name) => (string)context.Request.RouteValues[name]!;

        public string? Query(string name) => context.Request.Query.TryGetValue(name, out var values) ? values.ToString() : null;
    }
}
