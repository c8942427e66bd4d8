/*
 * Drives the web client's sign-in against a canned HTTP handler and checks how each kind of answer
 * is read. A success body becomes a session with its token and expiry. A JSON error body becomes a
 * refusal exception carrying the status, the code and any Retry-After delay. A failure without
 * such a body becomes a protocol exception. The handler keeps the request it was given, so the
 * address that was called can be checked.
 */
using System.Net;
using Badlands.WebClient;
using Xunit;

namespace Badlands.Client.Tests;

/// <summary>
/// How the web client reads what the web server answers to a sign-in.
/// </summary>
public class WebRefusalTests
{
    /// <summary>
    /// Answers every request with the same status and body and adds a Retry-After header only when
    /// a delay is given. Since it returns the response itself, no server has to listen at the base
    /// address the links are built with.
    /// </summary>
    private sealed class Answering(HttpStatusCode status, string body, TimeSpan? retryAfter = null) : HttpMessageHandler
    {
        public HttpRequestMessage? Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked = request;
            var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
            if (retryAfter is { } delay) response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(delay);
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task A_sign_in_returns_the_session_it_was_given()
    {
        var handler = new Answering(HttpStatusCode.OK, """{"token":"t-1","expiresAt":"2030-01-02T03:04:05+00:00"}""");
        using var web = new WebLink("http://localhost:1", handler);

        WebSession session = await web.SignInAsync("ada", "secret-words");

        Assert.Equal("t-1", session.Token);
        Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), session.ExpiresAt);
        // The login path is appended under the base address, so the request goes to v1/login
        // beneath it.
        Assert.Equal("http://localhost:1/v1/login", handler.Asked!.RequestUri!.ToString());
    }

    [Fact]
    public async Task A_refusal_carries_its_code_status_and_delay()
    {
        using var wrong = new WebLink("http://localhost:1", new Answering(HttpStatusCode.Unauthorized, """{"error":"invalid_credentials"}"""));
        var refused = await Assert.ThrowsAsync<WebRefusedException>(() => wrong.SignInAsync("ada", "wrong"));
        // A refusal without a Retry-After header leaves the delay null. The tuple compares status,
        // code and delay in one assertion.
        Assert.Equal((401, WebRefusal.InvalidCredentials, (TimeSpan?)null), (refused.Status, refused.Code, refused.RetryAfter));

        using var busy = new WebLink("http://localhost:1", new Answering((HttpStatusCode)429, """{"error":"too_many_attempts"}""", TimeSpan.FromSeconds(30)));
        var slowed = await Assert.ThrowsAsync<WebRefusedException>(() => busy.SignInAsync("ada", "wrong"));
        Assert.Equal((WebRefusal.TooManyAttempts, (TimeSpan?)TimeSpan.FromSeconds(30)), (slowed.Code, slowed.RetryAfter));
    }

    [Fact]
    public async Task A_failure_without_a_refusal_body_is_a_protocol_fault()
    {
        using var web = new WebLink("http://localhost:1", new Answering(HttpStatusCode.InternalServerError, "<html>oops</html>"));

        await Assert.ThrowsAsync<WebProtocolException>(() => web.SignInAsync("ada", "secret-words"));
    }
}
