using System.Collections.Generic;

namespace Badlands.Unity.Presentation;

/// <summary>
/// Where leaving a tutorial lands, held across a scene load.
/// </summary>
public static class TutorialReturn
{
    /// <summary>
    /// Keeps order and drops duplicates; it grows until the next Take clears it.
    /// </summary>
    private static readonly List<string> finished = new List<string>();
    private static string following;
    /// <summary>
    /// Separate from following, because a null following is a real answer meaning the dashboard.
    /// </summary>
    private static bool written;

    /// <summary>Whether a landing has been written that has not yet been taken.</summary>
    public static bool Written => written;

    /// <summary>One tutorial is finished; it is remembered once, in the order finished.</summary>
    public static void Finished(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            throw new System.ArgumentException("a finished tutorial is named by its id", nameof(id));
        }

        // Linear search, acceptable for the few tutorials finished in one chain.
        if (!finished.Contains(id))
        {
            finished.Add(id);
        }

        // Finishing alone counts as written; with no following set, the landing is the dashboard.
        written = true;
    }

    /// <summary>The way out of a tutorial with nothing left to walk: the dashboard.</summary>
    public static void ToDashboard()
    {
        // A later ToTheTutorialAfter overrides this; the last call before Take wins.
        following = null;
        written = true;
    }

    /// <summary>Land on a tutorial next.</summary>
    public static void ToTheTutorialAfter(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            throw new System.ArgumentException("the tutorial landed after is named by its id", nameof(id));
        }

        following = id;
        written = true;
    }

    /// <summary>Takes the answer, clearing it.</summary>
    /// <remarks>
    /// <c>null</c> when nothing was written since the last take.
    /// </remarks>
    public static TutorialLanding Take()
    {
        if (!written)
        {
            return null;
        }

        // The list is copied, so clearing it below leaves the landing untouched.
        var landing = new TutorialLanding(finished.ToArray(), following);
        finished.Clear();
        following = null;
        written = false;
        return landing;
    }
}

/// <summary>
/// What <see cref="TutorialReturn.Take"/> hands back: every tutorial the chain finished, and
/// where it continues.
/// </summary>
public sealed class TutorialLanding
{
    internal TutorialLanding(IReadOnlyList<string> finished, string following)
    {
        this.Finished = finished;
        this.Following = following;
    }

    /// <summary>
    /// Every tutorial finished since the chain began, in the order they were finished, each
    /// present once.
    /// </summary>
    public IReadOnlyList<string> Finished { get; }

    /// <summary>The tutorial to land on next, or <c>null</c> for the dashboard.</summary>
    public string Following { get; }

    /// <summary>Whether the chain ended on the dashboard rather than continuing.</summary>
    public bool ToDashboard => this.Following is null;
}
