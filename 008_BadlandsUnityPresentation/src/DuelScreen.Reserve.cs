/*
 * Lays out HUD controls over the duel view: declare icons for waiting activated plays, the reserve
 * viewer buttons and the quest seals. PlaceDeclarations groups waiting plays into sites, one per
 * card or one per piled zone, and binds them to a grow-only pool of icons. It records the icons it
 * shows in declareShown, and Obstacles later reads that list as occupied space. PlaceReserveView
 * collects obstacles, then Placed tries the six spots that Beside proposes around the owner's
 * reserve band. A spot must pass both Unblocked and Unpicked, and the near button's rectangle is
 * added to the obstacles before the far button is placed. Pressed either declares a single play at
 * once or toggles the chooser for a site.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed partial class DuelScreen : IDisposable
    {
        /// <summary>
        /// Builds the sites, then binds them to pooled icons in order. With no declare layer
        /// nothing happens at all, not even hiding.
        /// </summary>
        private void PlaceDeclarations()
        {
            if (declareLayer == null) return;
            var sites = new List<DeclareSite>();
            // Without Eye or presenter, sites stays empty, so the loop below hides every pooled
            // icon.
            if (Eye != null && presenter != null)
            {
                foreach (var zone in presenter.Zones)
                {
                    // For a piled kind, every card in the zone shares one site held in `one`.
                    // `one` is reset for each zone, so piles never merge across zones.
                    var piled = Piled(zone.Address.Kind);
                    DeclareSite one = null;
                    var cards = zone.Cards;
                    for (var i = 0; i < cards.Count; i++)
                    {
                        var card = cards[i];
                        if (card == null || !card.gameObject.activeInHierarchy) continue;
                        // An unpiled card starts with no site, so it gets one only on its first
                        // play that qualifies. A card with no qualifying play gets no icon.
                        var site = piled ? one : null;
                        foreach (var play in card.Plays)
                        {
                            var pending = Waiting(play.Action);
                            // A play counts only while Waiting finds something pending for its
                            // action and that trigger passes ActivatedSort.
                            if (pending == null || !ActivatedSort(pending.Trigger)) continue;
                            if (site == null)
                            {
                                site = new DeclareSite
                                {
                                    Zone = piled ? zone : null,
                                    Card = piled ? null : card
                                };
                                sites.Add(site);
                                if (piled) one = site;
                            }
                            // The number of entries drives both the badge count and what Pressed
                            // does. For example, a pile of two cards that each have one waiting
                            // play gives one site with two entries, which shows "2".
                            site.Entries.Add((card, play, pending.Trigger));
                        }
                    }
                }
            }
            // The pool only grows; surplus icons are hidden below, not removed. Each icon's child
            // 0 is the badge and child 1 is the count label, and the code below reaches them by
            // those indexes.
            while (declarePool.Count < sites.Count)
            {
                var icon = new Button
                {
                    name = "declare-" + declarePool.Count.ToString(CultureInfo.InvariantCulture)
                };
                icon.AddToClassList(DeclareIconClass);
                var badge = new VisualElement { pickingMode = PickingMode.Ignore };
                badge.AddToClassList(DeclareBadgeClass);
                icon.Add(badge);
                var count = new Label { pickingMode = PickingMode.Ignore };
                count.AddToClassList("t-numeral");
                count.AddToClassList(DeclareCountClass);
                icon.Add(count);
                // The handler captures the icon, not a site. Pressed reads userData at press time,
                // so a reused icon acts for whatever site it currently shows.
                icon.clicked += () => Pressed(icon);
                declarePool.Add(icon);
                declareLayer.Add(icon);
            }
            // Rebuilt on every call. Obstacles treats these icons as taken space, so reserve
            // placement sees whatever this call last left here.
            declareShown.Clear();
            var whole = screenRoot.panel == null ? Rect.zero : screenRoot.panel.visualTree.layout;
            for (var i = 0; i < declarePool.Count; i++)
            {
                var icon = declarePool[i];
                // Icons past the site count are hidden, and so are all icons while the panel
                // layout is unresolved (NaN or zero width). Clearing userData makes Pressed ignore
                // a hidden icon.
                if (i >= sites.Count || float.IsNaN(whole.width) || whole.width <= 0)
                {
                    icon.style.display = DisplayStyle.None;
                    icon.userData = null;
                    continue;
                }
                var site = sites[i];
                icon.userData = site;
                // The badge image comes from the first entry's trigger only, even when a site
                // holds entries with other triggers.
                icon[0].style.backgroundImage =
                    Resources.Load<Texture2D>(CardActivation.TriggerMarkResource(site.Entries[0].Trigger));
                var count = (Label)icon[1];
                // A single entry shows no number. The label is hidden, not just left empty.
                count.text = site.Entries.Count > 1
                    ? site.Entries.Count.ToString(CultureInfo.InvariantCulture) : string.Empty;
                count.style.display = site.Entries.Count > 1 ? DisplayStyle.Flex : DisplayStyle.None;
                icon.style.display = DisplayStyle.Flex;
                site.Seen = site.Card != null ? Seen(site.Card, whole) : Seen(site.Zone, whole);
                // Falls back to 34 before layout has resolved a size, and the badge size falls
                // back to that width.
                var width = icon.resolvedStyle.width > 0 ? icon.resolvedStyle.width : 34;
                var badgeSize = icon[0].resolvedStyle.height > 0 ? icon[0].resolvedStyle.height : width;
                // A card site sits its bottom half a badge plus 3 past the card's yMin edge; a
                // zone site sits a quarter badge before the zone's yMin. With badgeSize 34 and
                // yMin 100: a card gives bottom 120 and Top 103, a zone gives bottom 91.5 and Top
                // 74.5.
                var bottom = site.Card != null
                    ? site.Seen.yMin + badgeSize / 2 + 3
                    : site.Seen.yMin - badgeSize / 4;
                site.Top = bottom - badgeSize / 2;
                site.ButtonTop = bottom - width / 2;
                // The icon's centre is placed at the horizontal centre of the seen rect and at the
                // computed bottom, converted into declareLayer's local space.
                var at = declareLayer.WorldToLocal(new Vector2(site.Seen.center.x, bottom));
                icon.style.left = at.x - width / 2;
                icon.style.top = at.y - width / 2;
                declareShown.Add(icon);
            }
            // Runs after every site has its Top and ButtonTop set for this frame.
            Chooser();
        }

        /// <summary>The screen's reserve viewer for an owner: the usual one in a duel, the
        /// far one beside it in a replay.</summary>
        public Button ReserveView { get; private set; }
        /// <summary>
        /// Stays null until the first live replay frame, when PlaceReserveView creates it.
        /// </summary>
        public Button FarReserveView { get; private set; }

        /// <summary>
        /// A missing presenter or the viewer's own id gives ReserveView; any other owner gets
        /// FarReserveView, which is null outside a replay.
        /// </summary>
        public Button ReserveViewOf(PlayerId owner)
        {
            return presenter == null || owner == presenter.Viewer ? ReserveView : FarReserveView;
        }

        /// <summary>
        /// The button starts hidden; only Placed makes it visible, once it finds a spot.
        /// </summary>
        private Button ReserveButton(string name, Action pressed)
        {
            var button = new Button { name = name };
            button.AddToClassList(ReserveViewClass);
            button.style.display = DisplayStyle.None;
            var mark = new VisualElement { name = RoundMarkName, pickingMode = PickingMode.Ignore };
            mark.AddToClassList("duel-round__mark");
            button.Add(mark);
            Marked(mark, ReserveIconResource, InkStrong);
            button.clicked += pressed;
            declareLayer.Add(button);
            return button;
        }

        /// <summary>
        /// Any value other than One maps to One.
        /// </summary>
        private static PlayerId Across(PlayerId player)
        {
            return player == PlayerId.One ? PlayerId.Two : PlayerId.One;
        }

        /// <summary>Lets each quest seal be pressed while its target is not shown, and lays
        /// the seals out clear of the turn block, the far block and each reserve band.</summary>
        private void PlaceQuests()
        {
            // A seal is pressable exactly when its target's display is anything but Flex.
            Quests.Pressable(
                NearTarget.style.display != DisplayStyle.Flex,
                FarTarget.style.display != DisplayStyle.Flex);
            var whole = screenRoot.panel == null ? Rect.zero : screenRoot.panel.visualTree.layout;
            // When `on` is false the band callback yields null for every owner, so seals are laid
            // out with no reserve bands to avoid.
            var on = Eye != null && presenter != null && presenter.HasView
                     && !float.IsNaN(whole.width) && whole.width > 0 && whole.height > 0;
            Quests.Place(TouchTurnBlock, FarBlock, TouchLayout.On(screenRoot),
                owner => on ? ReserveBand(owner, whole) : null);
        }

        private void PlaceReserveView()
        {
            if (declareLayer == null || ReserveView == null) return;
            var whole = screenRoot.panel == null ? Rect.zero : screenRoot.panel.visualTree.layout;
            // An open inspect counts as not live, which hides both reserve buttons.
            var live = Eye != null && presenter != null && presenter.HasView && !inspectOpen
                       && !float.IsNaN(whole.width) && whole.width > 0 && whole.height > 0;
            if (live && presenter.Replaying && FarReserveView == null)
            {
                // Created once. The callback reads presenter.Viewer at press time, so it follows
                // any later change of viewer.
                FarReserveView = ReserveButton(FarReserveViewName, () => ViewReserve(Across(presenter.Viewer)));
            }
            // When not live, taken stays null. That is harmless because Placed then gets a null
            // owner, never reads it and returns null, so the Add below is skipped.
            var taken = live ? Obstacles(whole) : null;
            var near = Placed(ReserveView, live ? (PlayerId?)presenter.Viewer : null, taken, whole);
            if (FarReserveView == null) return;
            // The near button's rectangle becomes an obstacle, so the far button cannot land on
            // it.
            if (near != null) taken.Add(near.Value);
            // Outside a replay the far button gets a null owner and is hidden.
            Placed(FarReserveView, live && presenter.Replaying ? (PlayerId?)Across(presenter.Viewer) : null,
                taken, whole);
        }

        /// <summary>Lays one reserve control at a clear spot beside its own band, or hides
        /// it; the rectangle it takes becomes the next one's obstacle.</summary>
        private Rect? Placed(Button button, PlayerId? owner, List<Rect> taken, Rect whole)
        {
            // An owner with no cards in the reserve gets no band, so its button hides.
            var band = owner != null && ReserveCards(owner.Value).Count > 0
                ? ReserveBand(owner.Value, whole) : (Rect?)null;
            var spot = band != null ? RoomBeside(band.Value, ButtonSize(button), taken, whole) : null;
            // The open class is kept when the owner is null, so a hidden button keeps the class
            // whenever any reserve is being viewed.
            button.EnableInClassList(ReserveViewOpenClass,
                viewingReserve != null && (owner == null || viewingReserve.Value == owner.Value));
            if (spot == null)
            {
                if (button.style.display != DisplayStyle.None) button.style.display = DisplayStyle.None;
                return null;
            }
            var local = declareLayer.WorldToLocal(spot.Value.position);
            var wasShown = button.style.display == DisplayStyle.Flex;
            var shown = new Vector2(button.style.left.value.value, button.style.top.value.value);
            // Damps a sub-point bounce between two spots. Suppose the button moved from (10,20) to
            // (10.5,20) last time; if the new spot is (10,20) again, it stays at (10.5,20) and
            // reports the rectangle there.
            if (wasShown && local != shown && leftBehind.TryGetValue(button, out var held) && local == held
                && Mathf.Abs(local.x - shown.x) < 1 && Mathf.Abs(local.y - shown.y) < 1)
            {
                return new Rect(declareLayer.LocalToWorld(shown), spot.Value.size);
            }
            // Remembers the spot being left, and forgets it when the button comes out of hiding.
            if (wasShown && local != shown) leftBehind[button] = shown;
            else if (!wasShown) leftBehind.Remove(button);
            button.style.left = local.x;
            button.style.top = local.y;
            // Display is written only on a change, which avoids restyling every frame.
            if (!wasShown) button.style.display = DisplayStyle.Flex;
            return spot;
        }

        /// <summary>One owner's column of the reserve on screen: the pile's pad joined with
        /// every card resting in it; none without a pile.</summary>
        private Rect? ReserveBand(PlayerId owner, Rect whole)
        {
            // No reserve group for the owner means no band.
            var pile = presenter.Group(owner, ZoneKind.Reserve);
            if (pile == null) return null;
            var pad = pile.transform;
            // The pad is the reserve row's available width by one card height, centred on the
            // pile's transform; its four corners are projected through Screened.
            var half = presenter.ReserveRow.AvailableWidth / 2;
            var halfHeight = presenter.CardHeight / 2;
            Rect? band = Screened(new[]
            {
                pad.TransformPoint(new Vector3(-half, -halfHeight, 0)),
                pad.TransformPoint(new Vector3(half, -halfHeight, 0)),
                pad.TransformPoint(new Vector3(-half, halfHeight, 0)),
                pad.TransformPoint(new Vector3(half, halfHeight, 0))
            }, whole);
            foreach (var zone in pile.Zones)
            {
                foreach (var card in zone.Cards)
                {
                    if (card != null && card.gameObject.activeInHierarchy)
                    {
                        // Each active card's resting rect widens the band, so cards spilling past
                        // the pad stay inside it.
                        band = Joined(band, Resting(card, zone, whole));
                    }
                }
            }
            return band;
        }

        /// <summary>Where a card rests on screen: a reserve's or trap zone's card by the
        /// zone's resting frame, any other where it stands.</summary>
        private Rect Resting(CardEntity card, CardZone zone, Rect whole)
        {
            var kind = zone.Address.Kind;
            // Reserve and trap zone cards are measured at the zone's resting frame rather than at
            // their current transform.
            return kind == ZoneKind.Reserve || kind == ZoneKind.TrapZone
                ? Seen(card, presenter.RestingFrame(zone), whole)
                : Seen(card, whole);
        }

        private Vector2 ButtonSize(Button button)
        {
            var width = button.resolvedStyle.width;
            var height = button.resolvedStyle.height;
            // The resolved size is trusted only while the button is shown and measured positive.
            // Otherwise a square of 66 is used on touch layouts and 44 elsewhere.
            if (button.style.display == DisplayStyle.Flex
                && !float.IsNaN(width) && !float.IsNaN(height) && width > 0 && height > 0)
            {
                return new Vector2(width, height);
            }
            var edge = TouchLayout.On(screenRoot) ? 66 : 44;
            return new Vector2(edge, edge);
        }

        /// <summary>Every screen-space rectangle a reserve viewer must not cover: the zones
        /// and their cards, the side blocks and status rails, the turn block, both quest
        /// plates, the declare icons, the open chain list and the transport's rest.</summary>
        private List<Rect> Obstacles(Rect whole)
        {
            var found = new List<Rect>();
            foreach (var zone in presenter.Zones)
            {
                // Hand zones add only their cards. Every other zone also adds one card-sized rect
                // at its frame, so an empty pile still blocks.
                if (zone.Address.Kind != ZoneKind.Hand)
                {
                    Matrix4x4 frame;
                    if (zone.Address.Kind != ZoneKind.Reserve && zone.Address.Kind != ZoneKind.TrapZone)
                    {
                        frame = zone.transform.localToWorldMatrix;
                    }
                    else
                    {
                        // Reserve and trap zones use the resting frame, matching what Resting uses
                        // for their cards.
                        frame = presenter.RestingFrame(zone);
                    }
                    var deckHalf = presenter.CardWidth / 2;
                    var deckHalfHeight = presenter.CardHeight / 2;
                    found.Add(Screened(new[]
                    {
                        frame.MultiplyPoint3x4(new Vector3(-deckHalf, -deckHalfHeight, 0)),
                        frame.MultiplyPoint3x4(new Vector3(deckHalf, -deckHalfHeight, 0)),
                        frame.MultiplyPoint3x4(new Vector3(-deckHalf, deckHalfHeight, 0)),
                        frame.MultiplyPoint3x4(new Vector3(deckHalf, deckHalfHeight, 0))
                    }, whole));
                }
                foreach (var card in zone.Cards)
                {
                    if (card != null && card.gameObject.activeInHierarchy)
                    {
                        found.Add(Resting(card, zone, whole));
                    }
                }
            }
            foreach (var shown in new[] { FarBlock, NearBlock, FarStatuses, NearStatuses,
                         TouchTurnBlock, Quests.Far.Plate, Quests.Near.Plate })
            {
                // A block counts only while its resolved display is not None and its world bounds
                // have positive size.
                if (shown != null && shown.resolvedStyle.display != DisplayStyle.None
                    && shown.worldBound.width > 0 && shown.worldBound.height > 0)
                {
                    found.Add(shown.worldBound);
                }
            }
            foreach (var icon in declareShown)
            {
                // Each declare icon is taken as a width-by-width square from its stored top-left
                // corner, with 34 used when the width is not yet resolved.
                var width = icon.resolvedStyle.width > 0 ? icon.resolvedStyle.width : 34;
                var at = declareLayer.LocalToWorld(
                    new Vector2(icon.style.left.value.value, icon.style.top.value.value));
                found.Add(new Rect(at, new Vector2(width, width)));
            }
            if (DeclareChooser != null && DeclareChooser.style.display == DisplayStyle.Flex)
            {
                found.Add(DeclareChooser.worldBound);
            }
            // TransportRest may be null, in which case no transport obstacle is added.
            var transport = TransportRest();
            if (transport != null) found.Add(transport.Value);
            return found;
        }

        /// <summary>Where a reserve viewer goes: one side of its own band, with a finger's
        /// own margin, somewhere no cover already has it.</summary>
        private Rect? RoomBeside(Rect band, Vector2 size, List<Rect> taken, Rect whole)
        {
            var pad = screenRoot.resolvedStyle;
            var screenBound = screenRoot.worldBound;
            // The safe region is the root's world bounds, inset by each border width plus 8.
            var safe = Rect.MinMaxRect(
                screenBound.xMin + pad.borderLeftWidth + 8,
                screenBound.yMin + pad.borderTopWidth + 8,
                screenBound.xMax - pad.borderRightWidth - 8,
                screenBound.yMax - pad.borderBottomWidth - 8);
            // The first candidate that passes both checks wins, so Beside's order is the
            // preference order.
            foreach (var corner in Beside(band, size, whole))
            {
                var place = new Rect(corner, size);
                if (Unblocked(place, safe, taken) && Unpicked(place))
                {
                    return place;
                }
            }
            return null;
        }

        /// <summary>Six spots around a band, in the order a viewer prefers them: the side
        /// away from the middle of the screen first, the side toward it last.</summary>
        private static Vector2[] Beside(Rect band, Vector2 size, Rect whole)
        {
            // Tall bands try the sides first, and wide bands try above and below first. For a tall
            // band whose centre lies right of the screen centre, outer is band.xMax plus the gap.
            if (band.height >= band.width)
            {
                var rightward = band.center.x >= whole.center.x;
                var outer = rightward ? band.xMax + ReserveViewGap : band.xMin - ReserveViewGap - size.x;
                var inner = rightward ? band.xMin - ReserveViewGap - size.x : band.xMax + ReserveViewGap;
                var centerX = band.center.x - size.x / 2;
                var middle = band.center.y - size.y / 2;
                // When the band's centre y is at or past the screen's centre y, the outer spots
                // align to yMax before yMin, and the centred spot past yMax comes first.
                var raised = band.center.y >= whole.center.y;
                return new[]
                {
                    new Vector2(outer, middle),
                    new Vector2(outer, raised ? band.yMax - size.y : band.yMin),
                    new Vector2(outer, raised ? band.yMin : band.yMax - size.y),
                    new Vector2(centerX, raised ? band.yMax + ReserveViewGap : band.yMin - ReserveViewGap - size.y),
                    new Vector2(centerX, raised ? band.yMin - ReserveViewGap - size.y : band.yMax + ReserveViewGap),
                    new Vector2(inner, middle)
                };
            }
            // For a wide band, `nearer` lies past yMax when the band's centre y is at or past the
            // screen centre, and the opposite row is tried last.
            var upward = band.center.y >= whole.center.y;
            var nearer = upward ? band.yMax + ReserveViewGap : band.yMin - ReserveViewGap - size.y;
            var farther = upward ? band.yMin - ReserveViewGap - size.y : band.yMax + ReserveViewGap;
            var centeredX = band.center.x - size.x / 2;
            var offside = band.center.y - size.y / 2;
            var right = band.center.x >= whole.center.x;
            return new[]
            {
                new Vector2(centeredX, nearer),
                new Vector2(right ? band.xMax - size.x : band.xMin, nearer),
                new Vector2(right ? band.xMin : band.xMax - size.x, nearer),
                new Vector2(right ? band.xMax + ReserveViewGap : band.xMin - ReserveViewGap - size.x, offside),
                new Vector2(right ? band.xMin - ReserveViewGap - size.x : band.xMax + ReserveViewGap, offside),
                new Vector2(centeredX, farther)
            };
        }

        /// <summary>Inside the safe region and clear of every obstacle with a four-point
        /// margin around it.</summary>
        private static bool Unblocked(Rect place, Rect safe, List<Rect> taken)
        {
            // Must lie wholly inside the safe region; touching its edge is allowed.
            if (place.xMin < safe.xMin || place.yMin < safe.yMin
                || place.xMax > safe.xMax || place.yMax > safe.yMax) return false;
            // Only the candidate is padded, which gives the four-point gap against each obstacle
            // as it stands.
            var padded = Around(place);
            foreach (var zone in taken)
            {
                if (padded.Overlaps(zone)) return false;
            }
            return true;
        }

        private static Rect Around(Rect place)
        {
            return Rect.MinMaxRect(place.xMin - 4, place.yMin - 4, place.xMax + 4, place.yMax + 4);
        }

        /// <summary>No hit picks at any of seven by seven points across the viewer, the
        /// reserve's own controls and the transport there not counting.</summary>
        private bool Unpicked(Rect place)
        {
            var padded = Around(place);
            var panel = screenRoot.panel;
            // Samples 49 points, edges included, across the padded rect. Any element the panel
            // picks there blocks the spot unless it belongs to a reserve button or the transport.
            for (var i = 0; i <= 6; i++)
            {
                for (var k = 0; k <= 6; k++)
                {
                    var touch = new Vector2(
                        Mathf.Lerp(padded.xMin, padded.xMax, i / 6f),
                        Mathf.Lerp(padded.yMin, padded.yMax, k / 6f));
                    var picked = panel.Pick(touch);
                    if (picked != null && !OfAReserveButton(picked) && !OfTheTransport(picked)) return false;
                }
            }
            return true;
        }

        private bool OfAReserveButton(VisualElement picked)
        {
            // Contains also accepts descendants, so the round mark inside a button does not block
            // that button's own spot.
            return picked == ReserveView || ReserveView.Contains(picked)
                   || (FarReserveView != null && (picked == FarReserveView || FarReserveView.Contains(picked)));
        }

        /// <summary>The open chain list, every entry its own control.</summary>
        public VisualElement DeclareChooser { get; private set; }
        /// <summary>
        /// Exposed as read-only; the list behind it is held in declareChoices.
        /// </summary>
        public IReadOnlyList<Button> DeclareChoices => declareChoices;

        public void Pressed(Button icon)
        {
            // A null icon, or an icon hidden with its userData cleared, does nothing.
            var site = icon == null ? null : icon.userData as DeclareSite;
            if (site == null) return;
            // A single entry declares at once and closes any open chooser.
            if (site.Entries.Count == 1)
            {
                declaringAt = null;
                Declare(site.Entries[0].Play);
                return;
            }
            // Pressing the site already open closes the chooser; any other site opens it for that
            // site.
            declaringAt = site.Same(declaringAt) ? null : site;
            Chooser();
        }
    }
}
