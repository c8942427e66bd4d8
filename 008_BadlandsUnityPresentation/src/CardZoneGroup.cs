using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// A player's standing zone plots under one side group, addressed by the
    /// wire's ZoneKind: registered for one player's side and zone kind, keyed
    /// in DuelPresenter.Stations by that player and kind.
    /// </summary>
    [AddComponentMenu("Badlands/Card Zone Group")]
    [ExecuteAlways]
    public sealed class CardZoneGroup : MonoBehaviour
    {
        // The group's last uniform scale, kept so that a change to one axis is
        // applied to all three.
        [SerializeField, HideInInspector] float uniformScale = 1f;

        // The side and zone kind this group stands for.
        [SerializeField] TableSide side;
        [SerializeField] ZoneKind kind;

        // The seat each group stands for, recorded by the presenter's walk;
        // groups of no seat keep null.
        PlayerId? owner;

        public PlayerId? Owner => owner;

        // The party whose cards stand in this group.
        public TableSide Side => side;

        // Which seat zone these plots stand for; the walk registers the group
        // under (owner, kind).
        public ZoneKind Kind => kind;

        // This group's zone plots.
        readonly List<CardZone> zones = new List<CardZone>();
        public IReadOnlyList<CardZone> Zones => zones;

        // The number of zone plots to install here for this group's kind; null
        // for kinds the table does not fix.
        public int? FixedSize => FixedSizeOf(kind);

        // Authored once by ZoneKind.
        internal static int? FixedSizeOf(ZoneKind kind) => kind switch
        {
            ZoneKind.Army => ViewZones.ArmySlots,
            ZoneKind.TrapZone => ViewZones.TrapSlots,
            ZoneKind.Legend => ViewZones.LegendZones,
            ZoneKind.Arena => ViewZones.ArenaZones,
            ZoneKind.Discard or ZoneKind.Exile or ZoneKind.MainDeck or ZoneKind.NexusDeck
                => ViewZones.PileZones,
            _ => null,
        };

        /// <summary>
        /// Called by the presenter's walk; it overwrites the serialized side and kind as well as
        /// the owner.
        /// </summary>
        internal void Collect(
            PlayerId? whose,
            ZoneKind what,
            TableSide which)
        {
            owner = whose;
            kind = what;
            side = which;
        }

        // The writable list behind Zones.
        internal List<CardZone> Members => zones;
        /// <summary>
        /// Runs in edit mode too because of ExecuteAlways: any scale that isn't uniform is made
        /// uniform again.
        /// </summary>
        void Update()
        {
            var scale = transform.localScale;
            if (scale.x == scale.y && scale.y == scale.z)
            {
                // Keeps the last uniform value so that the next uneven scale can tell which axis
                // moved.
                uniformScale = scale.x;
                return;
            }

            // The axis that differs from the last uniform scale wins. For example, from 1,1,1
            // dragged to 1,2,1 the result is 2,2,2.
            var dragged = Dragged(scale);
            transform.localScale = new Vector3(dragged, dragged, dragged);
            uniformScale = dragged;
        }
        float Dragged(Vector3 scale)
        {
            if (scale.x != uniformScale) return scale.x;
            if (scale.y != uniformScale) return scale.y;
            // If x and y still match the old value, z is taken as the dragged one, even when z
            // equals it too.
            return scale.z;
        }
    }
}
