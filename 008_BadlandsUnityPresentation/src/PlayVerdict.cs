/*
 * Holds why a play was rejected. The rejection is either a protocol rule refusal or an illegal
 * move identified only by rule text, with detail text in both cases. Wording pairs an offer's
 * label with its detail.
 */
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    public sealed class PlayVerdict
    {
        readonly ProtocolRule? refused;
        readonly string        rule;
        readonly string        detail;

        PlayVerdict(ProtocolRule? refused, string rule, string detail)
        {
            this.refused = refused;
            this.rule    = rule;
            this.detail  = detail;
        }

        public ProtocolRule? Refused => refused;

        public string Rule => rule;

        public string Detail => detail;

        /// <summary>
        /// Refused is set only here; the rule's name also becomes the Rule text.
        /// </summary>
        internal static PlayVerdict OfRefusal(ProtocolRule rule, string detail)
            => new PlayVerdict(rule, rule.ToString(), detail);

        /// <summary>
        /// Illegal verdicts leave Refused null.
        /// </summary>
        internal static PlayVerdict OfIllegal(string rule, string detail)
            => new PlayVerdict(null, rule, detail);
    }

    internal struct Wording
    {
        internal readonly string Label;
        internal readonly string Detail;

        internal Wording(string label, string detail)
        {
            Label  = label;
            Detail = detail;
        }
    }
}
