using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Badlands.WebClient;

/// <summary>
/// The website's news endpoint, <c>GET /api/news/latest</c>: the post,
/// "there is no post", or a <see cref="WebProtocolException"/> for any
/// other answer.
/// </summary>
public sealed class NewsLink : IDisposable
{
    /// <summary>
    /// The origin when none is given.
    /// </summary>
    public const string WebsiteOrigin = "https://website.example";

    /// <summary>
    /// The endpoint path.
    /// </summary>
    public const string LatestPath = "/api/news/latest";

    private readonly WebLink link;

    /// <summary>
    /// A link to <see cref="WebsiteOrigin"/>.
    /// </summary>
    public NewsLink()
        : this(null)
    {
    }

    /// <summary>
    /// A link to <paramref name="baseUrl"/> over the given
    /// <paramref name="handler"/> (<c>null</c> for one of its own).
    /// </summary>
    public NewsLink(HttpMessageHandler? handler, string baseUrl = WebsiteOrigin)
    {
        // A null handler makes the link build its own transport, and Dispose releases it.
        link = new WebLink(baseUrl, handler);
    }

    /// <summary>
    /// The address the link is built on.
    /// </summary>
    public string BaseUrl => link.BaseUrl;

    /// <summary>
    /// The latest post for the BCP 47 <paramref name="language"/> tag;
    /// <c>null</c> or empty asks without a language. Answers <c>null</c>
    /// when there is no post.
    /// </summary>
    public async Task<NewsPost?> LatestAsync(
        string? language,
        CancellationToken cancellationToken = default
    )
    {
        // An empty or null language leaves the query string off entirely instead of sending an
        // empty lang value. A tag such as "pt-BR" is escaped into the query.
        var path = string.IsNullOrEmpty(language)
            ? LatestPath
            : LatestPath + "?lang=" + Uri.EscapeDataString(language);
        var (status, body, _) = await link.ExchangeAsync(
            HttpMethod.Get,
            path,
            null,
            null,
            cancellationToken
        ).ConfigureAwait(false);
        // A 404 answer means there is no post and returns null rather than throwing; status is
        // checked before the body is read.
        if (status == 404)
            return null;
        // Any status other than 200 or 404, redirects included, becomes a protocol error and no
        // body is parsed.
        if (status != 200)
            throw new WebProtocolException(
                $"the website answered {status} to `GET {LatestPath}`, where contract C-NEWS " +
                "answers 200 or 404"
            );

        return WebJson.Read(
            body,
            body => new NewsPost
            {
                Id = WebJson.Text(body, "id"),
                Lang = WebJson.Text(body, "lang"),
                Title = WebJson.Text(body, "title"),
                Body = WebJson.Text(body, "body"),
                Notes = WebJson.Texts(body, "notes"),
                Sections = WebJson.List(
                    WebJson.Field(body, "sections"),
                    section => new NewsSection
                    {
                        Label = WebJson.Text(section, "label"),
                        Groups = WebJson.List(
                            WebJson.Field(section, "groups"),
                            group => new NewsGroup
                            {
                                Name = WebJson.Text(group, "name"),
                                Notes = WebJson.Texts(group, "notes"),
                            }
                        ),
                    }
                ),
            }
        );
    }

    /// <summary>
    /// Disposes the link's transport.
    /// </summary>
    public void Dispose() => link.Dispose();
}
