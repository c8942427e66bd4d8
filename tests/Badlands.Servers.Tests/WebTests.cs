using Badlands.WebClient;
using Xunit;

namespace Badlands.Servers.Tests;

public sealed class WebTests(Servers servers) : IClassFixture<Servers>
{
    [Fact]
    public async Task RegisteredAccountSignsInOnceVerified()
    {
        var web = servers.Web();
        var terms = await web.LegalAsync(LegalDocumentName.Terms);
        var privacy = await web.LegalAsync(LegalDocumentName.Privacy);
        var registered = await web.RegisterAsync("newcomer", "long enough", "newcomer@mail.test", terms.Version, privacy.Version);
        Assert.True(registered.VerificationRequired);

        // A registered but unverified account cannot sign in yet.
        var early = await Assert.ThrowsAsync<WebRefusedException>(() => web.SignInAsync("newcomer", "long enough"));
        Assert.Equal(WebRefusal.EmailNotVerified, early.Code);

        await web.VerifyAsync("newcomer", servers.CodeFor("newcomer", "verification"));
        var me = await web.SignedIn(await web.SignInAsync("newcomer", "long enough")).MeAsync();
        Assert.Equal("newcomer", me.Username);
    }

    [Fact]
    public async Task PasswordResetTakesTheLoggedCode()
    {
        var (username, _) = await servers.SignedInAsync();
        var web = servers.Web();
        await web.RequestPasswordResetAsync(username + "@mail.test", "en");
        // CodeFor only matches six digits, so this value can never be a logged code.
        var wrong = await Assert.ThrowsAsync<WebRefusedException>(() => web.ResetPasswordAsync(username + "@mail.test", "000000x", "another one"));
        Assert.Equal(WebRefusal.ResetCodeWrong, wrong.Code);

        Assert.Equal(username, await web.ResetPasswordAsync(username + "@mail.test", servers.CodeFor(username, "password reset"), "another one"));
        // There is no assertion here; the new password passes if sign-in does not throw.
        await web.SignInAsync(username, "another one");
    }

    [Fact]
    public async Task ProviderSignInWaitsForAUsernameThenSignsIn()
    {
        var web = servers.Web();
        var begun = await web.BeginProviderSignInAsync(SignInProvider.Discord);
        Assert.Equal(ProviderAttemptState.Pending, (await web.ProviderAttemptAsync(begun.Attempt)).State);

        using var browser = new HttpClient();
        // Visiting the attempt's URL with an as parameter completes the provider step for that
        // identity. A first-time identity then needs a username before it can sign in.
        await browser.GetStringAsync(begun.Url + "&as=discord-user-7");
        Assert.Equal(ProviderAttemptState.NeedsUsername, (await web.ProviderAttemptAsync(begun.Attempt)).State);
        await web.ChooseUsernameAsync(begun.Attempt, "seventh");

        // A second attempt with the same identity goes straight to SignedIn as the chosen
        // username.
        var again = await web.BeginProviderSignInAsync(SignInProvider.Discord);
        await browser.GetStringAsync(again.Url + "&as=discord-user-7");
        var signedIn = await web.ProviderAttemptAsync(again.Attempt);
        Assert.Equal(ProviderAttemptState.SignedIn, signedIn.State);
        Assert.Equal("seventh", (await web.SignedIn(signedIn.Session!).MeAsync()).Username);
    }

    [Fact]
    public async Task DecksAreStoredAndReadBack()
    {
        var (_, account) = await servers.SignedInAsync();
        var list = Servers.Decklist();
        var stored = await account.StoreDeckAsync(new Deck { Id = "deck-1", Name = "Raiders", MainDeck = list.MainDeck, NexusDeck = list.NexusDeck });
        Assert.True(stored.Legal);
        // A deck that is too small is still stored, but it is marked as not legal.
        await account.StoreDeckAsync(new Deck { Id = "deck-2", Name = "Too small", MainDeck = ["baseset-ignite"], NexusDeck = [] });
        await account.ChooseActiveDeckAsync("deck-1");

        var decks = await account.DecksAsync();
        Assert.Equal("deck-1", decks.ActiveDeck);
        Assert.Equal([("deck-1", true), ("deck-2", false)], decks.Decks.Select(deck => (deck.Id, deck.Legal)));
        Assert.Equal(list.MainDeck, decks.Decks[0].MainDeck);
    }

    [Fact]
    public async Task AvatarWornIsOneTheInventoryHolds()
    {
        var (_, account) = await servers.SignedInAsync();
        var owned = (await account.InventoryAsync()).Avatars;
        // Index 1 needs the starting inventory to hold at least two avatars.
        Assert.Equal(owned[1], (await account.WearAvatarAsync(owned[1])).Avatar);
        var refused = await Assert.ThrowsAsync<WebRefusedException>(() => account.WearAvatarAsync("avatar-not-bought"));
        Assert.Equal(WebRefusal.AvatarNotOwned, refused.Code);
    }

    [Fact]
    public async Task AccountRoutesRefuseWithoutASession()
    {
        // A session token the server never issued is refused with 401, even though its expiry lies
        // in the future.
        var refused = await Assert.ThrowsAsync<WebRefusedException>(() => servers.Web().SignedIn(new WebSession("forged", DateTimeOffset.UtcNow.AddDays(1))).MeAsync());
        Assert.Equal((401, WebRefusal.Unauthenticated), (refused.Status, refused.Code));
    }

    [Fact]
    public async Task NewsIsTheLatestPost()
    {
        using var news = new NewsLink(null, servers.StandIn.WebUrl);
        var post = await news.LatestAsync("en-GB");
        // A request for en-GB comes back with the en post.
        Assert.Equal("en", post!.Lang);
        Assert.NotEmpty(post.Sections);
    }
}
