using System.Collections.Generic;

namespace Badlands.WebClient;

/// <summary>A news post, served whole by the web server (`GET /v1/news{?lang}` returns the list,
/// `GET /v1/news/{id}?lang=` one post).</summary>
public sealed record NewsPost
{
    /// <summary>
    /// Every member is required, so an initializer that omits one does not compile; a post always
    /// carries its id, language, title, body, notes and sections.
    /// </summary>
    public required string Id { get; init; }

    public required string Lang { get; init; }

    public required string Title { get; init; }

    public required string Body { get; init; }

    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>
    /// Sections hold the `##` headings of the post, each with its `###` groups, so the body's
    /// structure arrives already split.
    /// </summary>
    public required IReadOnlyList<NewsSection> Sections { get; init; }
}

/// <summary>A `## <Label>` section of a news post.</summary>
public sealed record NewsSection
{
    public required string Label { get; init; }

    public required IReadOnlyList<NewsGroup> Groups { get; init; }
}

/// <summary>A `### <Name>` group of a news section, with its notes.</summary>
public sealed record NewsGroup
{
    public required string Name { get; init; }

    public required IReadOnlyList<string> Notes { get; init; }
}
