using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation;

/// <summary>The quest trackers: one plate per seat, the pops that rise off
/// them when progress lands, and the light over a player's Reserves when a
/// reward is credited.</summary>
public sealed class QuestTracker
{
    /// <summary>The layer both plates live on, and the column inside it they
    /// stack in.</summary>
    public const string LayerName = "quests";
    public const string ColumnName = "quest-plates";

    /// <summary>The class that says a corner's work is in its quests.</summary>
    public const string QuestingClass = "duel-corner--questing";

    /// <summary>The classes the ending wears.</summary>
    public const string CompleteClass = "duel-quest--complete";
    public const string FoldedClass = "duel-quest--folded";
    public const string RowLitClass = "duel-quest__row--lit";
    public const string MetClass = "duel-quest__row--met";
    public const string RewardLitClass = "duel-quest__reward--lit";
    public const string PopClass = "duel-quest-pop";

    /// <summary>The class the column wears while the touch panel it rides
    /// is not standing.</summary>
    public const string AwayClass = "duel-quests--away";

    // The timings of the ending and its pops, in seconds.
    public const double StartSeconds = 0.30;
    public const double RiseSeconds = 0.70;
    public const double CheckSeconds = 0.80;
    public const double SealDelay = 0.40;
    public const double RewardSeconds = 1.20;
    public const double EndSeconds = 0.30;
    public const double RollSeconds = 0.25;
    public const double Stagger = 0.12;
    private const float Travel = 36f;
    private const float RewardRise = 40f;

    /// <summary>The width the column takes on touch while either plate is
    /// open, when the panel it rides is narrower.</summary>
    public const float TouchOpenWidth = 300f;

    /// <summary>The gap the plates keep from the panel riding them.</summary>
    private const float TouchGap = 10f;

    private readonly VisualElement reserveLight;
    private readonly VisualElement reserveGlow;
    private bool read;
    private PlayerId? lit;
    private Pop rewardPop;
    private readonly List<Pop> pops = new List<Pop>();
    private double clock = double.NaN;
    private double litAt = double.NaN;

    public QuestTracker(VisualElement host, int at, VisualElement farCorner, VisualElement nearCorner, VisualElement farAvatar, VisualElement nearAvatar)
    {
        if (host == null) throw new ArgumentNullException(nameof(host));
        Layer = new VisualElement { name = LayerName, pickingMode = PickingMode.Ignore };
        Layer.style.position = Position.Absolute;
        Layer.style.left = 0;
        Layer.style.top = 0;
        Layer.style.right = 0;
        Layer.style.bottom = 0;
        Column = new VisualElement { name = ColumnName, pickingMode = PickingMode.Ignore };
        Column.AddToClassList("duel-quests");
        Layer.Add(Column);
        // The light over a player's Reserves when a reward is credited.
        reserveLight = new VisualElement { pickingMode = PickingMode.Ignore };
        reserveLight.AddToClassList("duel-quest-reserve");
        reserveGlow = new VisualElement { pickingMode = PickingMode.Ignore };
        reserveGlow.AddToClassList("duel-quest-reserve__glow");
        reserveLight.Add(reserveGlow);
        reserveLight.style.display = DisplayStyle.None;
        Layer.Add(reserveLight);
        // Clamped so an index past the end appends and a negative one inserts first, instead of
        // throwing.
        host.Insert(Mathf.Clamp(at, 0, host.childCount), Layer);
        Far = new QuestSide(this, false, farCorner, farAvatar);
        Near = new QuestSide(this, true, nearCorner, nearAvatar);
        // Far above, near below.
        Column.Add(Far.Plate);
        Column.Add(Near.Plate);
    }

    public VisualElement Layer { get; }
    public VisualElement Column { get; }
    public QuestSide Far { get; }
    public QuestSide Near { get; }

    /// <summary>Every pop in flight, for the fixture to assert against.</summary>
    public IReadOnlyList<VisualElement> Pops
    {
        get
        {
            var shown = new List<VisualElement>();
            foreach (var pop in pops) shown.Add(pop.Shown);
            return shown;
        }
    }

    /// <summary>The light drawn over the credited player's Reserves.</summary>
    public VisualElement ReserveLight => reserveLight;

    /// <summary>Who the light is on; null while nothing is lit.</summary>
    public PlayerId? LitReserve => lit;

    /// <summary>Whether the tracker has been timed yet.</summary>
    internal bool Timing => !double.IsNaN(clock);

    /// <summary>The tracker's own beat, as last passed to <see cref="Timed"/>.</summary>
    internal double Clock => clock;

    /// <summary>Read one turn's views. <paramref name="near"/> is the seat
    /// this client plays. The first read, or a seek, drops any light.</summary>
    public void Read(QuestView near, QuestView far, PlayerId nearPlayer, PlayerId farPlayer, int turn, int nearReserve, int farReserve,
                     Func<CardDefinitionId, CatalogueEntry> printing, Func<PlayerId, string> named, bool seeking)
    {
        // A seek counts as a first read, so the plates take the state as is and any light from the
        // old position is dropped rather than finishing.
        bool first = seeking || !read;
        read = true;
        if (first) Unlight();
        Near.Read(near, nearPlayer, turn, nearReserve, printing, named, first);
        Far.Read(far, farPlayer, turn, farReserve, printing, named, first);
    }

    /// <summary>No duel readable: the plates hide and nothing keeps ticking.</summary>
    public void Blank()
    {
        read = false;
        Near.Hide();
        Far.Hide();
        Unlight();
        ClearPops();
    }

    /// <summary>Shows or hides the layer and both plates' badges.</summary>
    public void Show(bool shown)
    {
        Layer.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        Near.Badge.style.visibility = shown ? Visibility.Visible : Visibility.Hidden;
        Far.Badge.style.visibility = shown ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>What may be pressed on each plate.</summary>
    public void Pressable(bool near, bool far)
    {
        Near.Pressable(near);
        Far.Pressable(far);
    }

    /// <summary>On touch, the column rides above the turn block, as wide as
    /// it, and plates fold when they do not fit below the ceiling; while the
    /// turn block is not standing the column is marked away. Off touch, the
    /// column goes back to the stylesheet's placement.</summary>
    public void Place(VisualElement turnBlock, VisualElement ceiling, bool touch, Func<PlayerId, Rect?> reserveBand)
    {
        if (touch && turnBlock != null)
        {
            bool standing = turnBlock.resolvedStyle.display != DisplayStyle.None &&
                turnBlock.worldBound.width > 0f && !float.IsNaN(turnBlock.worldBound.width);
            Column.EnableInClassList(AwayClass, !standing);
            // The column lands over the panel, in the layer's own space.
            if (standing && Layer.panel != null)
            {
                var stand = turnBlock.worldBound;
                var corner = Layer.WorldToLocal(new Vector2(stand.xMin, stand.yMin));
                float floor = Layer.layout.height;
                // Before the layer has a layout its height is NaN or zero, and the column is left
                // where it was.
                if (!float.IsNaN(floor) && floor > 0f)
                {
                    Set(Column.style.left, corner.x, value => Column.style.left = value);
                    // An open plate widens the column to at least TouchOpenWidth even over a
                    // narrower turn block.
                    float width = Near.Open || Far.Open ? Mathf.Max(stand.width, TouchOpenWidth) : stand.width;
                    Set(Column.style.width, width, value => Column.style.width = value);
                    // Bottom-anchored in the layer's space: the column's lower edge sits TouchGap
                    // above the turn block's top.
                    Set(Column.style.bottom, floor - corner.y + TouchGap, value => Column.style.bottom = value);
                    if (Column.style.top.keyword != StyleKeyword.Auto)
                        Column.style.top = StyleKeyword.Auto;
                    // The top the plates may reach: the ceiling, or the
                    // layer's own top, lowered by half the far badge.
                    float room = ceiling == null ? Layer.worldBound.yMin : ceiling.worldBound.yMax;
                    if (Far.Shown && Far.Badge.resolvedStyle.display != DisplayStyle.None)
                        room += Far.Badge.worldBound.height / 2f;
                    // The room between the ceiling and the top of the turn block, with a gap kept
                    // at both ends.
                    Squeeze(stand.yMin - TouchGap - room - TouchGap);
                }
            }
        }
        else
        {
            Near.Squeeze(false);
            Far.Squeeze(false);
            Column.EnableInClassList(AwayClass, false);
            // Checks left or top only so settled styles are not rewritten every frame; width and
            // bottom are cleared alongside them.
            if (Column.style.left.keyword != StyleKeyword.Null ||
                Column.style.top.keyword != StyleKeyword.Null)
            {
                Column.style.left = StyleKeyword.Null;
                Column.style.width = StyleKeyword.Null;
                Column.style.bottom = StyleKeyword.Null;
                Column.style.top = StyleKeyword.Null;
            }
        }
        // Runs on both branches so the reserve light follows its band on touch and off.
        PlaceLight(reserveBand);
    }

    /// <summary>The plate the hand opened last; it is the one kept open
    /// when the other must fold.</summary>
    internal QuestSide OpenedByHand { get; set; }

    /// <summary>Fold one open plate when the column is taller than the room,
    /// the one not opened by hand, the far plate first; otherwise unfold one
    /// squeezed plate that would fit again, the near plate first.</summary>
    private void Squeeze(float room)
    {
        Near.Measure();
        Far.Measure();
        float height = Column.worldBound.height;
        if (float.IsNaN(height) || float.IsNaN(room)) return;
        // The plate opened by hand counts as yours; with none opened by hand, the far plate is
        // theirs and folds first.
        var theirs = OpenedByHand == Far ? Near : Far;
        var your = theirs == Far ? Near : Far;
        // The half-pixel slack keeps rounding in the layout from folding and unfolding a plate on
        // alternate frames.
        if (height > room + 0.5f)
        {
            foreach (var side in new[] { theirs, your })
            {
                // Only one plate changes per call; the next Place measures again before touching
                // the other.
                if (side.Open && side != OpenedByHand) { side.Squeeze(true); return; }
            }
        }
        else
        {
            foreach (var side in new[] { your, theirs })
            {
                if (!side.Shown || !side.Squeezed || side.Folded) continue;
                // Unfolds only when the column grown by this plate's full height still fits, so a
                // plate never reopens just to be folded next pass.
                if (height + (side.FullHeight - side.Plate.worldBound.height) > room + 0.5f) continue;
                side.Squeeze(false);
                return;
            }
        }
    }

    /// <summary>Advance every observable at the presentation clock's time:
    /// both plates, the pops, and the reserve light.</summary>
    public void Timed(double now)
    {
        clock = now;
        Near.Animate(now);
        Far.Animate(now);
        // Walks backwards so RemoveAt does not skip the pop that slides into the freed slot.
        for (int i = pops.Count - 1; i >= 0; i--)
        {
            if (pops[i].Age(now)) continue;
            pops[i].Shown.RemoveFromHierarchy();
            // The reward pop is also held apart for placement; clearing it here keeps PlaceLight
            // from re-anchoring a pop already out of the tree.
            if (pops[i] == rewardPop) rewardPop = null;
            pops.RemoveAt(i);
        }
        if (lit.HasValue && !double.IsNaN(litAt))
        {
            double age = now - litAt;
            if (age >= RewardSeconds)
            {
                Unlight();
            }
            else if (age >= 0)
            {
                // Fades in quickly, holds, then fades out over the last stretch.
                float up = (float)Math.Min(1, age / 0.15);
                // Full until 0.9 s, then linear to zero at RewardSeconds: at age 1.05 this is (1.2
                // - 1.05) / 0.3 = 0.5.
                float down = age > 0.9 ? (float)((RewardSeconds - age) / (RewardSeconds - 0.9)) : 1f;
                reserveLight.style.opacity = Mathf.Clamp01((float)Math.Min(up, down));
            }
            else
            {
                // A reward timed ahead of the clock stays dark until its start.
                reserveLight.style.opacity = 0f;
            }
        }
    }

    /// <summary>A one-shot off one plate's badge: a met check with its ring,
    /// or a rising count.</summary>
    internal void PopFrom(QuestSide side, int rise, bool met, double delay)
    {
        // The near plate's pops travel up and left, the far plate's down and right, each along a
        // unit diagonal.
        var toward = (side.IsNear ? new Vector2(-1, -1) : new Vector2(1, 1)).normalized;
        var pop = met ? Pop.Check(side.Badge, toward * (Travel * 0.7f), clock + delay)
                      : Pop.Rise(side.Badge, "+" + rise.ToString(System.Globalization.CultureInfo.InvariantCulture), toward * Travel, clock + delay);
        Layer.Add(pop.Shown);
        pops.Add(pop);
        // Aged at once so a pop timed ahead starts invisible and a pop already due is placed in
        // the same frame.
        pop.Age(clock);
        if (met)
        {
            var ring = Pop.Ring(side.Badge, clock + delay);
            Layer.Add(ring.Shown);
            pops.Add(ring);
            ring.Age(clock);
        }
    }

    /// <summary>Lights the owner's Reserves and raises a large count over
    /// them, both starting at <paramref name="at"/>.</summary>
    internal void Rewarded(PlayerId owner, int count, double at)
    {
        // Only one reward shows at a time; a new one drops the previous light and its count.
        Unlight();
        lit = owner;
        litAt = at;
        reserveLight.style.opacity = 0f;
        // No badge: it stays hidden until PlaceLight gives it an anchor.
        rewardPop = Pop.Rise(
            null,
            "+" + count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new Vector2(0, -RewardRise),
            at,
            life: RewardSeconds,
            large: true
        );
        // Born unanchored: placed over the reserve band once one is known.
        Layer.Add(rewardPop.Shown);
        pops.Add(rewardPop);
        rewardPop.Age(clock);
    }

    internal static readonly Color Gold = new Color32(227, 176, 75, 255);
    internal static readonly Color GoldLight = new Color32(255, 216, 119, 255);
    internal static readonly Color GoldDark = new Color32(42, 26, 4, 255);
    internal static readonly Color Hairline = new Color32(184, 134, 46, 255);
    internal static readonly Color Met = new Color32(154, 212, 143, 255);

    private void PlaceLight(Func<PlayerId, Rect?> reserveBand)
    {
        // Without a lit owner, a band source or a panel, there is nothing to place against.
        Rect? band = lit == null || reserveBand == null || Layer.panel == null ? null : reserveBand(lit.Value);
        // No band this frame: dark until one is.
        if (band == null || float.IsNaN(band.Value.width))
        {
            reserveLight.style.display = DisplayStyle.None;
            // The reward count hides together with the light so it never floats unplaced.
            if (rewardPop != null) rewardPop.Shown.style.display = DisplayStyle.None;
            return;
        }
        const float pad = 6f;
        var near = Layer.WorldToLocal(new Vector2(band.Value.xMin - pad, band.Value.yMin - pad));
        reserveLight.style.left = near.x;
        reserveLight.style.top = near.y;
        reserveLight.style.width = band.Value.width + pad * 2;
        reserveLight.style.height = band.Value.height + pad * 2;
        reserveLight.style.display = DisplayStyle.Flex;
        // The reward count rises from the top middle of the band.
        if (rewardPop != null)
        {
            rewardPop.Anchor = Layer.WorldToLocal(new Vector2(band.Value.center.x, band.Value.yMin));
            rewardPop.Shown.style.display = DisplayStyle.Flex;
            // Before the tracker is timed, the pop is drawn at its own start.
            rewardPop.Age(double.IsNaN(clock) ? rewardPop.At : clock);
        }
    }

    private void Unlight()
    {
        lit = null;
        litAt = double.NaN;
        reserveLight.style.display = DisplayStyle.None;
        if (rewardPop != null)
        {
            rewardPop.Shown.RemoveFromHierarchy();
            // The reward pop is also in pops; it must leave both, or Timed would age a detached
            // element.
            pops.Remove(rewardPop);
            rewardPop = null;
        }
    }

    private void ClearPops()
    {
        foreach (var pop in pops) pop.Shown.RemoveFromHierarchy();
        pops.Clear();
        // Already removed from the hierarchy above; only the reference is dropped.
        rewardPop = null;
    }

    /// <summary>Assigns only when the style is not already exactly this
    /// length.</summary>
    private static void Set(StyleLength now, float value, Action<StyleLength> set)
    {
        // A keyword (auto, null) always gets replaced; a length within 0.01 of the new value is
        // left alone, so repeated placement does not restyle every frame.
        if (now.keyword != StyleKeyword.Undefined || Math.Abs(now.value.value - value) > 0.01f) set(value);
    }

    /// <summary>Upper case in the invariant culture, so Turkish and
    /// Lithuanian settings don't change the letters.</summary>
    internal static string Upper(string said)
        => (said ?? string.Empty).ToUpper(CultureInfo.InvariantCulture);

    /// <summary>One animated pop: a rising count, a check, or a ring.</summary>
    private sealed class Pop
    {
        private readonly VisualElement badge;
        private readonly VisualElement body;
        private readonly Vector2 toward;
        private readonly double life;
        private readonly bool ring;

        private Pop(VisualElement badge, VisualElement shown, VisualElement body, Vector2 toward, double at, double life, bool ring)
        {
            this.badge = badge;
            Shown = shown;
            this.body = body;
            this.toward = toward;
            At = at;
            this.life = life;
            this.ring = ring;
        }

        internal VisualElement Shown { get; }

        internal double At { get; }

        internal Vector2? Anchor { get; set; }

        internal static Pop Rise(VisualElement badge, string text, Vector2 toward, double at, double life = RiseSeconds, bool large = false)
        {
            var body = new Label(text) { pickingMode = PickingMode.Ignore };
            body.AddToClassList("t-display");
            body.AddToClassList("duel-quest-pop__rise");
            body.EnableInClassList("duel-quest-pop__rise--large", large);
            return new Pop(badge, Anchored(body, large ? "duel-quest-pop--reward" : "duel-quest-pop--rise"), body, toward, at, life, false);
        }

        internal static Pop Check(VisualElement badge, Vector2 toward, double at)
        {
            var body = new QuestMark(QuestMark.Kind.CheckDisc) { pickingMode = PickingMode.Ignore };
            body.AddToClassList("duel-quest-pop__check");
            return new Pop(badge, Anchored(body, "duel-quest-pop--check"), body, toward, at, CheckSeconds, false);
        }

        internal static Pop Ring(VisualElement badge, double at)
        {
            var body = new QuestMark(QuestMark.Kind.Ring) { pickingMode = PickingMode.Ignore };
            body.AddToClassList("duel-quest-pop__ring");
            return new Pop(badge, Anchored(body, "duel-quest-pop--ring"), body, Vector2.zero, at, CheckSeconds, true);
        }

        private static VisualElement Anchored(VisualElement body, string kind)
        {
            var shown = new VisualElement { pickingMode = PickingMode.Ignore };
            shown.AddToClassList(PopClass);
            shown.AddToClassList(kind);
            // Zero-extent: only the body paints.
            shown.style.position = Position.Absolute;
            shown.style.width = 0;
            shown.style.height = 0;
            shown.Add(body);
            body.style.opacity = 0; // hidden until its beat
            return shown;
        }

        /// <summary>Drive one pop at <paramref name="now"/>. False once it
        /// has run its course.</summary>
        internal bool Age(double now)
        {
            // Negative before the pop's start, 1 or more once it has run its life.
            double t = (now - At) / life;
            if (t >= 1) return false;
            // Without a set anchor, the pop rides the center of its badge.
            Vector2? position = Anchor;
            if (position == null && badge != null && badge.panel != null && Shown.parent != null)
            {
                var box = badge.worldBound;
                if (!float.IsNaN(box.width) && box.width > 0)
                    position = Shown.parent.WorldToLocal(box.center);
            }
            // A badge with no panel or an empty box gives no position, and the pop waits unseen
            // rather than flashing at the origin.
            if (t < 0 || position == null)
            {
                body.style.opacity = 0; // not yet, or waiting on a box
                return true;
            }
            float e = (float)t;
            if (ring)
            {
                Shown.style.left = position.Value.x;
                Shown.style.top = position.Value.y;
                // Grows from 1x to 2.4x while fading from 0.9 to nothing.
                float s = 1f + 1.4f * EaseOut(e);
                body.style.scale = new Scale(new Vector2(s, s));
                body.style.opacity = 0.9f * (1f - e);
                return true;
            }
            var at = position.Value + toward * EaseOut(e);
            Shown.style.left = at.x;
            Shown.style.top = at.y;
            // Overshoots to 1.15 by 17% of its life, settles to 1 by 31%.
            float scale = e < 0.17f ? Mathf.Lerp(0f, 1.15f, e / 0.17f)
                        : e < 0.31f ? Mathf.Lerp(1.15f, 1f, (e - 0.17f) / 0.14f)
                        : 1f;
            body.style.scale = new Scale(new Vector2(scale, scale));
            // Fully opaque until 55% of its life, then linear to zero at the end.
            body.style.opacity = e < 0.55f ? 1f : Mathf.Clamp01(1f - (e - 0.55f) / 0.45f);
            return true;
        }

        /// <summary>Cubic ease-out over 0..1.</summary>
        private static float EaseOut(float t)
        {
            // Clamped so an input past 1 still ends at 1 rather than overshooting.
            float rest = 1f - Mathf.Clamp01(t);
            return 1f - rest * rest * rest;
        }
    }
}
