using UnityEngine;

namespace Badlands.Unity.Presentation
{
    // A playmat's reading of its own table. It says nothing about colour: the
    // mat chooses what an occupied place looks like.
    //
    // Sixteen places. The hand is not one of them.
    public sealed class MatZones
    {
        public const int Count = 16;
        public const string ReactiveProperty = "_ZoneReactive";

        private static readonly int ReactiveId = Shader.PropertyToID(ReactiveProperty);
        private static readonly int StateId = Shader.PropertyToID("_ZoneState");

        /// <summary>
        /// Each place holds x, its 0/1 mark; y, the time of its last change; and z, how full it is.
        /// </summary>
        private readonly Vector4[] state = new Vector4[Count];

        // How full each place is, alongside the 0/1 mark the mat sees.
        private readonly float[] full = new float[Count];

        private bool read;

        public static bool Reacts(Material mat)
        {
            return mat != null && mat.HasProperty(ReactiveId);
        }

        // The place the other side's reserve is marked in.
        public const int MirroredReserve = 11;

        // The place this side's reserve is marked in.
        public const int ReserveFull = 10;

        // A time long before any clock: a mark that is already there when the
        // playmat first looks begins as itself, not as an arrival.
        private const float LongAgo = -1000f;

        public static int IndexOf(ZoneKind kind, int slot)
        {
            switch (kind)
            {
                // Army places 0–4 are index 0–4, and trap places 0–2 are index 5–7. Any slot
                // outside these ranges is -1 and is skipped.
                case ZoneKind.Army: return slot >= 0 && slot < ViewZones.ArmySlots ? slot : -1;
                case ZoneKind.TrapZone: return slot >= 0 && slot < ViewZones.TrapSlots ? 5 + slot : -1;
                case ZoneKind.MainDeck: return 8;
                case ZoneKind.NexusDeck: return 9;
                // The slot is ignored, so every reserve zone maps to index 10.
                case ZoneKind.Reserve: return ReserveFull;
                case ZoneKind.Legend: return 12;
                case ZoneKind.Arena: return 13;
                case ZoneKind.Exile: return 14;
                case ZoneKind.Discard: return 15;
                default: return -1;
            }
        }

        public void Read(DuelPresenter board, TableSide side, float now)
        {
            // Only this side's groups are read, plus the arena and the
            // reserves. A place with no group of its own is never marked.
            for (int i = 0; i < Count; ++i)
                full[i] = 0f;

            if (board != null)
            {
                foreach (var group in board.Groups)
                {
                    if (group == null)
                        continue;
                    // The other side's groups are skipped, except the arena and its reserve.
                    if (group.Side != side && group.Kind != ZoneKind.Arena &&
                        group.Kind != ZoneKind.Reserve)
                        continue;

                    // A reserve is said in cards, ten making it full. This
                    // side's reserve lights its own place, the other side's
                    // the mirrored one.
                    if (group.Kind == ZoneKind.Reserve)
                    {
                        // Cards in all of the reserve's zones are counted together. For example, 4
                        // cards give 0.4, and 13 cards clamp to 1.
                        int cards = 0;
                        foreach (var zone in group.Zones)
                            cards += zone.Cards.Count;
                        // The other side's reserve fills index 11. Should two groups map to one
                        // place, the later one wins.
                        full[group.Side == side ? IndexOf(ZoneKind.Reserve, 0) : MirroredReserve] =
                            Mathf.Clamp01(cards / 10f);
                        continue;
                    }

                    var zones = group.Zones;
                    for (int s = 0; s < zones.Count; ++s)
                    {
                        int index = IndexOf(group.Kind, s);
                        // A non-reserve place is either full at 1 or empty at 0. How many cards it
                        // holds does not matter.
                        if (index >= 0 && zones[s].Cards.Count > 0)
                            full[index] = 1f;
                    }
                }
            }

            for (int i = 0; i < Count; ++i)
            {
                // Any fullness above 0 marks the place, so a reserve holding 1 card is already
                // marked.
                float target = full[i] > 0f ? 1f : 0f;
                if (!read)
                {
                    // This mat's first word: what it is now, as itself...
                    state[i] = new Vector4(target, LongAgo, full[i], 0f);
                }
                else
                {
                    var was = state[i];
                    state[i] = new Vector4(target,
                        // ...and only a change after that is an arrival or a
                        // departure.
                        target != was.x ? now : was.y,
                        full[i], 0f);
                }
            }
            read = true;
        }

        public void Apply(Material mat)
        {
            mat.SetVectorArray(StateId, state);
        }
    }
}
