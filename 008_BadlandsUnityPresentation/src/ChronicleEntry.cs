using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// One line of the duel's log: what is said, the notice shown for it (null for a line that
    /// is only logged), who did it, whether it heads a turn, and the chain and link number it
    /// was said under.
    /// </summary>
    public sealed class ChronicleEntry
    {
        public ChronicleEntry(string text, string notice, PlayerId? actor, bool heading,
            ChronicleChain chain, int? link)
        {
            Text    = text;
            Notice  = notice;
            Actor   = actor;
            Heading = heading;
            Chain   = chain;
            Link    = link;
        }

        public string Text { get; }

        public string Notice { get; }

        public PlayerId? Actor { get; }

        public bool Heading { get; }

        public ChronicleChain Chain { get; }

        public int? Link { get; }
    }

    /// <summary>
    /// Effects stacked on one another, from the first push until the stack empties: how many
    /// links it has had, and whether it has closed.
    /// </summary>
    public sealed class ChronicleChain
    {
        public int Links { get; set; }

        public bool Closed { get; set; }
    }
}
