using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>One card on the board. Rendering holds none of the rules; this holds what both
    /// sides have read and how it is drawn.</summary>
    public sealed class CardEntity : MonoBehaviour
    {
        CardView card;
        CatalogueEntry printing;
        bool? spent;
        readonly System.Collections.Generic.List<CardEntity> attached = new System.Collections.Generic.List<CardEntity>();
        readonly System.Collections.Generic.List<PlayAffordance> plays = new System.Collections.Generic.List<PlayAffordance>();
        readonly System.Collections.Generic.List<AnswerAffordance> answers = new System.Collections.Generic.List<AnswerAffordance>();
        DuelPresenter faces;
        ZoneKind? blankIn;
        PlayerId? standingOn;
        Texture2D art;
        Texture2D showcased;
        CardFace? glimpse;
        ZoneKind? standingIn;
        bool opened;
        string resolved;
        string resolvedTier;
        string resolvedAt;
        CatalogueEntry showcasing;
        string showcasedAt;
        CardModel model;
        CardHighlight highlight;
        CardReadout readout;

        public CardView Card => card;
        public CatalogueEntry Printing => printing;
        public Finish Finish => card?.Finish ?? Finish.NonFoil;
        public bool IsBlank => card == null;
        public CardInstanceId? Id => card?.Id;
        public bool? FaceDown => card?.FaceDown;
        public bool? Spent => spent;
        public string DisplayName => card?.Effective.Name;

        /// <summary>The equipment attached to this card.</summary>
        public System.Collections.Generic.IReadOnlyList<CardEntity> AttachedEquipment => attached;

        /// <summary>The card this is attached to, where one above it lists it as attached.</summary>
        public CardEntity Wearer
        {
            get
            {
                var parent = transform.parent;
                var above = parent == null ? null : parent.GetComponentInParent<CardEntity>();
                // Being under another card in the hierarchy is not enough; the card above must
                // list this one as attached.
                return above != null && above.attached.Contains(this) ? above : null;
            }
        }

        /// <summary>
        /// The front this card shows: its live art where the card is known, else the glimpse it is
        /// showing, else the blank front for where it stands.
        /// </summary>
        public CardFace Front
        {
            get
            {
                if (card != null)
                {
                    // A live art provider on the presenter, when set, overrides the art this card
                    // loaded itself.
                    var live = faces.LiveArt != null ? faces.LiveArt(printing) : art;
                    return CardFace.OfLive(printing, live, card.Finish);
                }
                if (glimpse.HasValue)
                {
                    return glimpse.Value;
                }
                return faces.BlankFront(blankIn, standingOn);
            }
        }

        public bool Glimpsing => glimpse.HasValue;

        /// <summary>Shows a printing's art as this card's glimpse, releasing the art shown before.</summary>
        internal void Showcased(CatalogueEntry printing, Texture2D over)
        {
            // The old art is released only after the new glimpse is shown, so the model never
            // draws a released texture.
            var stale = showcased;
            showcased = over;
            Glimpsed(CardFace.OfLive(printing, over, Finish.NonFoil));
            CardArt.Release(stale);
        }

        /// <summary>
        /// Loads a printing's art at the current tier and shows it as this card's glimpse; a load
        /// that arrives after another has been asked for is released.
        /// </summary>
        internal void Showcase(CatalogueEntry printing)
        {
            showcasing = printing;
            var resource = CardArt.ArtResource(printing, ArtTier);
            // The pending resource is recorded before loading, so a callback for an older request
            // sees a mismatch and releases its texture.
            showcasedAt = resource;
            var held = CardArt.Load(resource, found =>
            {
                // The callback may arrive after this object is destroyed or after a newer request;
                // in either case the texture is released rather than shown.
                if (this == null || showcasedAt != resource)
                {
                    CardArt.Release(found.Texture);
                    return;
                }
                Showcased(printing, found.Texture);
            }).Texture;
            // The texture returned at once is shown straight away and replaced when the callback
            // delivers.
            Showcased(printing, held);
        }

        /// <summary>
        /// Without a model or its live cache, art loads at the low tier.
        /// </summary>
        string ArtTier => model != null && model.LiveCache != null ? model.LiveCache.ArtTier : "low";

        /// <summary>
        /// Reloads the front and the showcased art when the art tier has changed, repainting where
        /// the front was reloaded.
        /// </summary>
        internal void Retier()
        {
            if (printing != null && resolved != null && ResolveFront(printing) && model != null)
            {
                model.Repaint();
            }
            // The showcase reloads only when the current tier maps to a different resource from
            // the one last requested.
            if (showcasing != null && CardArt.ArtResource(showcasing, ArtTier) != showcasedAt)
            {
                Showcase(showcasing);
            }
        }
        bool ResolveFront(CatalogueEntry known)
        {
            var name = known.Metadata.Serial;
            var tier = ArtTier;
            // The same serial at the same tier needs no reload.
            if (resolved == name && resolvedTier == tier)
            {
                return false;
            }
            var resource = CardArt.ArtResource(known, tier);
            // The tier is recorded even when the resource is unchanged, so a tier whose resource
            // matches is not checked again.
            resolvedTier = tier;
            if (resolved == name && resolvedAt == resource)
            {
                return false;
            }
            resolved = name;
            resolvedAt = resource;
            var spent = art;
            art = CardArt.Load(resource, found =>
            {
                // A stale or post-destroy load is released so textures are not leaked.
                if (this == null || resolvedAt != resource)
                {
                    CardArt.Release(found.Texture);
                    return;
                }
                // The art held before this callback is released as it is replaced.
                CardArt.Release(art);
                art = found.Texture;
                if (model != null)
                {
                    model.Repaint();
                }
            }).Texture;
            // The previous art is released only after the new load has been started.
            CardArt.Release(spent);

            return true;
        }
        void OnDestroy()
        {
            // Both loaded textures are released when the card goes, since they are held only here.
            CardArt.Release(art);
            art = null;
            CardArt.Release(showcased);
            showcased = null;
        }

        internal void Glimpsed(CardFace? shown)
        {
            // Showing the same glimpse again does not repaint.
            if (glimpse.Equals(shown))
            {
                return;
            }
            glimpse = shown;
            if (model != null)
            {
                model.Repaint();
            }
        }
        public CardFace Back
        {
            get
            {
                // With no side set, the shared back is shown.
                if (standingOn == null)
                {
                    return faces.Back;
                }
                return faces.BackFor(standingOn.Value);
            }
        }
        public Color SideColour => faces.SideColour;
        public CardModel Model => model;
        public CardHighlight Highlight => highlight;
        public CardReadout Readout => readout;
        public System.Collections.Generic.IReadOnlyList<PlayAffordance> Plays => plays;
        public System.Collections.Generic.IReadOnlyList<AnswerAffordance> Answers => answers;
        /// <summary>
        /// True when the engine offers the card at least one play or answer.
        /// </summary>
        public bool Offered => plays.Count > 0 || answers.Count > 0;

        internal void Show(CardView shown, CatalogueEntry printed, bool? reserveSpent)
        {
            card = shown;
            printing = printed;
            spent = reserveSpent;
            ResolveFront(printed);
        }
        /// <summary>Whether this card has been marked open, and is a known card.</summary>
        public bool Opened => opened && card != null;

        internal void Opens(bool open)
        {
            opened = open;
        }

        internal void ReadFacesFrom(DuelPresenter presenter)
        {
            faces = presenter;
        }

        internal void StandsBlankIn(ZoneKind where)
        {
            blankIn = where;
        }

        /// <summary>The side whose back this card shows; none for the shared back.</summary>
        internal void StandsOn(PlayerId? side)
        {
            standingOn = side;
        }

        internal PlayerId? Side => standingOn;

        internal void StandsIn(ZoneKind kind)
        {
            standingIn = kind;
        }
        /// <summary>The kind of zone this card stands in.</summary>
        internal ZoneKind? StandingIn => standingIn;
        /// <summary>
        /// Only army and legend zones count as in play.
        /// </summary>
        public bool InPlay => standingIn == ZoneKind.Army || standingIn == ZoneKind.Legend;

        internal void DrawnAs(CardModel drawn)
        {
            model = drawn;
        }

        internal void LitBy(CardHighlight lit)
        {
            highlight = lit;
        }

        internal void ReadOutBy(CardReadout drawn)
        {
            readout = drawn;
        }

        /// <summary>The cards equipped to this one.</summary>
        internal System.Collections.Generic.List<CardEntity> Attached => attached;

        /// <summary>
        /// What the engine is offering this card: the plays it may make and the answers it may give.
        /// </summary>
        internal System.Collections.Generic.List<PlayAffordance> PlayEntries => plays;
        internal System.Collections.Generic.List<AnswerAffordance> AnswerEntries => answers;
    }
}
