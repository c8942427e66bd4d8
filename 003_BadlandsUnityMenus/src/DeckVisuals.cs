/*
 * Builds and paints the UI Toolkit pieces of the deck menus: sleeve choice, playmat tiles, card
 * slots, the banner and featured cards, and the hoverable deck cell. Slots made by CardSlot carry
 * a child named "art", and every painting call goes through Leaf, so the leaf is painted while the
 * slot itself can be moved. ByCost orders a deck's resolvable printings from costliest to
 * cheapest, and both BannerCard and FeaturedThree read that order. Cell stacks its layers and a
 * sweep track; Sweep arms the track on hover, and Swept resets it when its transition ends, is
 * cancelled, or the track leaves its panel.
 */
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using Badlands.Unity.Presentation.LiveCard;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace Badlands.Unity.Menus
{
    internal static class DeckVisuals
    {
        /// <summary>
        /// Upper bound on the faces FeaturedThree returns; picks beyond this index are ignored.
        /// </summary>
        internal const int FeaturedCount = 3;
        internal const float CornerRadiusPercent = 2f;
        internal const string CellClass = "mm-deck";
        internal const string CellSelectedClass = "mm-deck--selected";
        internal const string CellHoverClass = "mm-deck--hover";
        internal const string SweepAcrossClass = "mm-deck__sweep-track--across";
        internal const string SweepTrackName = "sweep-track";

        /// <summary>
        /// Keeps DeckDressing's order. A null list means every sleeve is offered, and so does a
        /// list that matches none, so the result is only empty when DeckDressing.Sleeves is. For
        /// example, held {"x"} with no sleeve keyed "x" gives the full list.
        /// </summary>
        internal static IReadOnlyList<Sleeve> OfferedSleeves(IReadOnlyList<string> held)
        {
            if (held == null)
                return DeckDressing.Sleeves;
            var granted = new List<Sleeve>();
            foreach (var sleeve in DeckDressing.Sleeves)
                if (Holds(held, sleeve.Key))
                    granted.Add(sleeve);
            if (granted.Count > 0)
                return granted;
            return DeckDressing.Sleeves;
        }

        /// <summary>
        /// The deck's own sleeve key wins; without one, the first offered sleeve's key is used;
        /// with neither, a null key is handed to DeckDressing.SleeveOf.
        /// </summary>
        internal static Sleeve SleeveOf(DeckDocument deck, IReadOnlyList<Sleeve> offered)
        {
            var key = deck?.Presentation?.Sleeve;
            if (key == null && offered != null && offered.Count > 0)
                key = offered[0].Key;
            return DeckDressing.SleeveOf(key);
        }

        /// <summary>
        /// A fixed-size tile that does not shrink in a flex row and clips its art to the rounded
        /// corners. When the resource is null or does not load, the background is None and Empty
        /// gives it a faint bordered patch instead.
        /// </summary>
        internal static VisualElement StillTile(string resource, float width, float height)
        {
            var art = new VisualElement { name = "art" };
            art.style.width = width;
            art.style.height = height;
            art.style.flexShrink = 0f;
            Round(art, CornerRadiusPercent);
            art.style.overflow = Overflow.Hidden;
            art.style.backgroundImage = Surface(resource);
            art.AddToClassList("playmat-art");
            if (Image(resource) == null)
                Empty(art);
            return art;
        }

        internal static StyleBackground Surface(string resource)
        {
            var texture = Image(resource);
            return texture == null
                ? new StyleBackground(StyleKeyword.None)
                : new StyleBackground(texture);
        }

        // A card-shaped slot whose art sits in its own "art" leaf, so the slot can move while the
        // leaf is painted.
        internal static VisualElement CardSlot(string name, float width)
        {
            var slot = new VisualElement { name = name };
            slot.AddToClassList("card-slot");
            slot.style.width = width;
            // Height is derived from width, so the slot keeps card proportions whatever width is
            // asked for.
            slot.style.height = MenuCardFace.Height(width);
            slot.style.flexShrink = 0f;
            Dress(slot);
            return slot;
        }

        internal static void Dress(VisualElement slot)
        {
            var face = new VisualElement { name = "art" };
            face.AddToClassList("card-slot__art");
            slot.Add(face);
        }

        /// <summary>
        /// A null id or an id the lookup cannot resolve clears the slot through the texture path.
        /// Otherwise the deck's finest owned finish is used, falling back to NonFoil when there is
        /// no deck or no finish.
        /// </summary>
        internal static void Face(
            VisualElement slot,
            DeckDocument deck,
            string definitionId,
            Func<string, CatalogueEntry> printing)
        {
            var card = definitionId == null ? null : printing(definitionId);
            Face(slot, card, card == null ? Finish.NonFoil : deck?.Finest(definitionId) ?? Finish.NonFoil);
        }

        // The one place a slot's art layer is live-painted, at the finish it is given.
        internal static void Face(VisualElement slot, CatalogueEntry printing, Finish finish)
        {
            if (printing == null)
            {
                Face(slot, (Texture2D)null);
                return;
            }
            var art = Leaf(slot);
            // Clears any static texture, such as a card back, so it does not show beneath the live
            // card.
            art.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            art.EnableInClassList("card-slot--empty", false);
            LiveCardElement.In(art).Show(printing, finish);
        }

        internal static void Back(VisualElement slot, Sleeve sleeve)
        {
            var art = Leaf(slot);
            // Every sleeve's material class is toggled, so only the given sleeve's class remains;
            // a null or unlisted sleeve leaves none on.
            foreach (var offered in DeckDressing.Sleeves)
                art.EnableInClassList(offered.MaterialClass, offered == sleeve);
            // The back is a static texture, so the live painter is taken off the leaf first by the
            // texture overload.
            Face(slot, CardArt.Load("CardBack").Texture);
        }

        // The card back and a face differ in one thing: a face is live-painted underneath, a back
        // is art and is torn down — never left to paint the next card that lands in the slot.
        internal static void Face(VisualElement slot, Texture2D texture)
        {
            var art = Leaf(slot);
            // Detaches any live card from the leaf before a static texture or an empty state is
            // shown.
            LiveCardElement.Out(art);
            art.style.backgroundImage = texture == null
                ? new StyleBackground(StyleKeyword.None)
                : new StyleBackground(texture);
            // The empty class marks a slot that has no texture at all.
            art.EnableInClassList("card-slot--empty", texture == null);
        }

        internal static void Round(VisualElement element, float percent)
        {
            var radius = new StyleLength(new Length(percent, LengthUnit.Percent));
            element.style.borderTopLeftRadius = radius;
            element.style.borderTopRightRadius = radius;
            element.style.borderBottomLeftRadius = radius;
            element.style.borderBottomRightRadius = radius;
        }

        /// <summary>
        /// Printings the lookup cannot resolve are dropped, and repeated printings stay repeated.
        /// Because List.Sort is not stable, the original index breaks ties so equal costs keep deck
        /// order. For example, costs [2,5,2] give the cards at index 1, 0, 2.
        /// </summary>
        internal static IReadOnlyList<CatalogueEntry> ByCost(DeckDocument deck, Func<string, CatalogueEntry> printing)
        {
            var rows = new List<(CatalogueEntry card, int order)>();
            var prints = deck.Printings();
            for (var index = 0; index < prints.Count; index++)
            {
                var card = printing(prints[index]);
                if (card != null)
                    rows.Add((card, index));
            }
            rows.Sort((one, two) =>
            {
                // Comparing two against one sorts descending by cost.
                var cost = two.card.ResourceValue.CompareTo(one.card.ResourceValue);
                return cost == 0 ? one.order.CompareTo(two.order) : cost;
            });
            var cards = new List<CatalogueEntry>(rows.Count);
            foreach (var (card, _) in rows)
                cards.Add(card);
            return cards;
        }

        // The Hero the sheet loads: the first one met walking down in cost. A deck with no Hero
        // shows its costliest card instead.
        internal static CatalogueEntry BannerCard(DeckDocument deck, Func<string, CatalogueEntry> printing)
        {
            var walking = ByCost(deck, printing);
            // Walks in cost order, so among several legendary creatures the costliest is chosen.
            foreach (var card in walking)
                if (card.Kind == CardKind.LegendaryCreature)
                    return card;
            // Null when none of the deck's printings resolve.
            return walking.Count > 0 ? walking[0] : null;
        }

        // The deck's featured faces: the player's own picks keep their slots, and any slot left
        // open is dealt the costliest card not already shown.
        internal static IReadOnlyList<FeaturedCard> FeaturedThree(DeckDocument deck, Func<string, CatalogueEntry> printing)
        {
            var dealt = new string[FeaturedCount];
            var taken = new HashSet<string>(StringComparer.Ordinal);
            var held = deck.Presentation?.Featured;
            // Only the first FeaturedCount picks are read; null or empty picks leave their slot
            // open for dealing.
            for (var slot = 0; held != null && slot < FeaturedCount && slot < held.Count; slot++)
                if (!string.IsNullOrEmpty(held[slot]))
                {
                    dealt[slot] = held[slot];
                    taken.Add(held[slot]);
                }
            var walking = ByCost(deck, printing);
            var next = 0;
            for (var slot = 0; slot < FeaturedCount; slot++)
            {
                if (dealt[slot] != null)
                    continue;
                // Skips cards already picked or dealt, which also keeps repeated printings in
                // ByCost from filling two slots.
                while (next < walking.Count && taken.Contains(walking[next].Id.Value))
                    next++;
                // Once the deck runs out, the remaining slots stay null.
                if (next == walking.Count)
                    break;
                dealt[slot] = walking[next].Id.Value;
                taken.Add(dealt[slot]);
                next++;
            }
            var faces = new List<FeaturedCard>(FeaturedCount);
            // Null slots are skipped rather than kept, so later faces move up. For example, picks
            // [null,"b"] in a deck holding only b leave dealt as [null,"b",null], and the result
            // is just [b].
            foreach (var definitionId in dealt)
            {
                if (definitionId == null)
                    continue;
                faces.Add(new FeaturedCard(definitionId, printing(definitionId), deck.Finest(definitionId)));
            }
            return faces;
        }

        /// <summary>
        /// Children are added in drawing order: mat, scrim, fades, glow, sheen, then the sweep
        /// track on top. Every overlay ignores picking, so pointer events land on the cell itself.
        /// </summary>
        internal static VisualElement Cell(string name, DeckDocument deck, Func<bool> held)
        {
            var cell = new VisualElement { name = name };
            cell.AddToClassList(CellClass);
            var mat = new VisualElement { name = "mat", pickingMode = PickingMode.Ignore };
            mat.AddToClassList("mm-deck__mat");
            mat.AddToClassList("playmat-art");
            // A deck with no playmat, or a playmat with no resource, reaches Surface with null and
            // gets no background image.
            mat.style.backgroundImage = Surface(DeckDressing.PlaymatOf(deck?.Presentation?.Playmat)?.Resource);
            cell.Add(mat);
            var scrim = new VisualElement { name = "scrim", pickingMode = PickingMode.Ignore };
            scrim.AddToClassList("mm-deck__scrim");
            cell.Add(scrim);
            cell.Add(Layer("fade", "mm-deck__fade", MatchmakingRamps.Fade));
            cell.Add(Layer("fade-foot", "mm-deck__fade--foot"));
            cell.Add(Layer("glow", "mm-deck__glow", MatchmakingRamps.Glow));
            cell.Add(Layer("sheen", "mm-deck__sheen", MatchmakingRamps.Sheen));
            var track = Layer(SweepTrackName, "mm-deck__sweep-track");
            track.Add(Layer("sweep", "mm-deck__sweep", MatchmakingRamps.Sweep));
            // All three ends of a pass clear the across class, so the track can sweep again on the
            // next hover.
            track.RegisterCallback<TransitionEndEvent>(_ => Swept(track));
            track.RegisterCallback<TransitionCancelEvent>(_ => Swept(track));
            track.RegisterCallback<DetachFromPanelEvent>(_ => Swept(track));
            cell.Add(track);
            cell.RegisterCallback<PointerEnterEvent>(entered =>
            {
                // Only pointers that InterfaceSounds.Hovers accepts get hover styling or a sweep.
                if (!InterfaceSounds.Hovers(entered.pointerType))
                    return;
                cell.AddToClassList(CellHoverClass);
                // The sweep is skipped while held returns true; with no callback, every hover
                // sweeps.
                if (held == null || !held())
                    Sweep(cell);
            });
            cell.RegisterCallback<PointerLeaveEvent>(left =>
            {
                if (InterfaceSounds.Hovers(left.pointerType))
                    cell.RemoveFromClassList(CellHoverClass);
            });
            return cell;
        }

        internal static void Select(VisualElement cell, bool on)
        {
            cell?.EnableInClassList(CellSelectedClass, on);
        }

        internal static void Sweep(VisualElement cell)
        {
            var track = cell?.Q(SweepTrackName);
            // A track already carrying the across class is left alone, so a pass in flight is not
            // restarted.
            if (track == null || track.ClassListContains(SweepAcrossClass))
                return;
            track.AddToClassList(SweepAcrossClass);
        }

        // The sweep swept: the track returns to its resting class rather than looping, so a cell
        // that is hovered and left has no pass left travelling through it.
        private static void Swept(VisualElement track)
        {
            track.RemoveFromClassList(SweepAcrossClass);
        }

        /// <summary>
        /// Builds a passive overlay layer; a ramp texture is applied only when one is given.
        /// </summary>
        private static VisualElement Layer(string named, string className, Texture2D ramp = null)
        {
            var layer = new VisualElement { name = named, pickingMode = PickingMode.Ignore };
            layer.AddToClassList(className);
            if (ramp != null)
                MatchmakingRamps.Wear(layer, ramp);
            return layer;
        }

        /// <summary>
        /// A null resource skips the load; a resource that fails to load also yields null.
        /// </summary>
        private static Texture2D Image(string resource) =>
            resource == null ? null : Resources.Load<Texture2D>(resource);

        // A tile with no art still shows a faint, bordered patch rather than nothing.
        private static void Empty(VisualElement element)
        {
            element.style.backgroundColor = new StyleColor(new Color32(255, 232, 200, 13));
            element.style.borderTopWidth = 1f;
            element.style.borderBottomWidth = 1f;
            element.style.borderLeftWidth = 1f;
            element.style.borderRightWidth = 1f;
            var edge = new StyleColor(new Color32(255, 232, 200, 20));
            element.style.borderTopColor = edge;
            element.style.borderBottomColor = edge;
            element.style.borderLeftColor = edge;
            element.style.borderRightColor = edge;
        }

        // The art leaf of a slot, or the slot itself when it has none.
        private static VisualElement Leaf(VisualElement slot)
        {
            // Only direct children are searched, and the first one named "art" is returned.
            foreach (var child in slot.Children())
                if (child.name == "art")
                    return child;
            return slot;
        }

        /// <summary>
        /// A linear, ordinal (case-sensitive) search of the held keys.
        /// </summary>
        private static bool Holds(IReadOnlyList<string> keys, string key)
        {
            foreach (var held in keys)
                if (string.Equals(held, key, StringComparison.Ordinal))
                    return true;
            return false;
        }
    }
}
