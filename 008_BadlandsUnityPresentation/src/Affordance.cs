using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// One thing the player can act on, as the board shows it: the words on its button and the
    /// line beneath them.
    /// </summary>
    public abstract class Affordance
    {
        readonly string label;
        readonly string detail;

        protected Affordance(string label, string detail)
        {
            this.label  = label;
            this.detail = detail;
        }

        public string Label => label;

        public string Detail => detail;
    }

    /// <summary>An offered action, placed on the card, zone or board it is about.</summary>
    public sealed class PlayAffordance : Affordance
    {
        readonly OfferedAction offered;

        internal PlayAffordance(OfferedAction offered, string label, string detail)
            : base(label, detail)
        {
            this.offered = offered;
        }

        public OfferedAction Offered => offered;

        public DuelAction Action => offered.Action;
    }

    /// <summary>An offered answer to the standing question, placed where it points.</summary>
    public sealed class AnswerAffordance : Affordance
    {
        readonly OfferedAnswer offered;

        internal AnswerAffordance(OfferedAnswer offered, string label, string detail)
            : base(label, detail)
        {
            this.offered = offered;
        }

        public OfferedAnswer Offered => offered;

        public OfferedOption Option => offered.Option;
    }
}
