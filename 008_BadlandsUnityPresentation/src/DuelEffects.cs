using System;
using System.Collections.Generic;
using Badlands.Client;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>The card effects the board shows: cards cast to a pile appear on the cast stage, and effects pushed on to the chain activate their card. The presenter's event history is all it listens to.</summary>
    public sealed class DuelEffects : IDisposable
    {
        private readonly DuelPresenter board;
        private readonly StackMarks marks;
        private CardActivation.Kit kit;
        private CastStage stage;
        private bool read;
        private int heard;
        private int sought;
        private readonly HashSet<CardInstanceId> casting = new HashSet<CardInstanceId>();

        public DuelEffects(DuelPresenter presenter)
        {
            board = presenter ?? throw new ArgumentNullException(nameof(presenter));
            // Marks see the staged card in place of the board entity while the stage shows that
            // entity.
            marks = new StackMarks(
                presenter,
                entity => stage != null && stage.Shows(entity) ? stage.Card : null);
        }

        public CastStage Stage => stage;
        public StackMarks Marks => marks;
        /// <summary>The cast stage is built the first time a camera is given.</summary>
        public void Sees(Camera camera)
        {
            if (stage == null && camera != null)
            {
                // Built once; a later camera does not rebuild it, and a null camera leaves the
                // stage absent so casts are skipped.
                stage = new CastStage(camera, board, Kit);
                stage.Activated += Heard;
            }
        }

        public void Advance(float seconds)
        {
            // History is only read while the presenter has a view; events arriving earlier are
            // caught up on the next advance.
            if (board.HasView)
            {
                Hear();
            }
            if (stage != null)
            {
                stage.Advance(seconds);
            }
            marks.Advance(seconds);
        }

        /// <summary>One kit shared by every activation, built on first use.</summary>
        internal CardActivation.Kit Kit => kit ?? (kit = new CardActivation.Kit(board));

        /// <summary>The activation a card on the board uses, built on first use.</summary>
        public CardActivation ActivationOf(CardEntity entity)
        {
            // Added and wired to the shared kit only once per card object; later calls reuse the
            // same component.
            var component = entity.GetComponent<CardActivation>();
            if (component == null)
            {
                component = entity.gameObject.AddComponent<CardActivation>();
                component.Draws(board, Kit);
            }
            return component;
        }

        public void Dispose()
        {
            // Unsubscribed before disposal so a disposed stage cannot raise a sound through this
            // handler.
            if (stage != null)
            {
                stage.Activated -= Heard;
                stage.Dispose();
                stage = null;
            }
            marks.Dispose();
            if (kit != null)
            {
                kit.Dispose();
                kit = null;
            }
        }

        private void Hear()
        {
            var history = board.History;
            // When the presenter has sought elsewhere in its history, or on the first read, the
            // cursor jumps to the end and nothing already in the history is replayed; stale cast
            // marks and the stage are dropped with it.
            if (!read || board.Seeks != sought)
            {
                read = true;
                sought = board.Seeks;
                heard = history.Count;
                casting.Clear();
                if (stage != null)
                {
                    stage.Clear();
                }
                return;
            }
            // The cursor advances past every event, including ones that are not disclosed, so each
            // is read once.
            for (; heard < history.Count; heard++)
            {
                if (!(history[heard] is EventView.Disclosed disclosed))
                {
                    continue;
                }
                switch (disclosed.Event)
                {
                    case DisclosedEvent.CardMoved moved:
                        // A card cast from the trap zone to a pile never reaches the cast stage;
                        // only cast moves into discard or exile do.
                        if (moved.Cast && Piled(moved.To) && !(moved.From is ZoneRef.TrapZone))
                        {
                            Cast(moved.Card);
                        }
                        break;
                    case DisclosedEvent.StackPushed pushed:
                        Pushed(pushed);
                        break;
                }
            }
        }

        /// <summary>A card just cast: it is put on the cast stage from the zone it was in, and remembered so its pushed entry is not activated again.</summary>
        private void Cast(CardInstanceId card)
        {
            var entity = board.EntityFor(card);
            if (stage == null || entity == null || entity.IsBlank)
            {
                return;
            }
            var zone = entity.GetComponentInParent<CardZone>();
            // Remembered before staging so the effect it pushes next is taken by the removal in
            // Pushed and not activated a second time.
            casting.Add(card);
            stage.Cast(
                entity,
                zone == null ? null : zone.transform,
                entity.Printing == null ? (Trigger?)null
                : entity.Printing.Kind == CardKind.Trap ? Trigger.Trap : Trigger.ActivatedSpell);
        }

        /// <summary>An effect just pushed on to the chain: its card (or the card wearing it) is activated, and a trigger sound plays unless the push is a chain.</summary>
        private void Pushed(DisclosedEvent.StackPushed pushed)
        {
            if (!(pushed.Entry is Resolvable.PendingEffect pending))
            {
                return;
            }
            // Remove both tests and forgets, so each cast card suppresses exactly one later push
            // of its effect.
            if (casting.Remove(pending.Card))
            {
                // Its card is already on the cast stage.
                return;
            }
            var entity = board.EntityFor(pending.Card);
            // A spell activated from the hand goes to the cast stage as well.
            if (pushed.Trigger == Trigger.ActivatedSpell && stage != null && UsedFromTheHand(entity))
            {
                stage.Cast(entity, null, Trigger.ActivatedSpell);
                return;
            }
            // An effect worn by another card activates on the wearer; with no wearer it falls back
            // to the card itself.
            var node = entity == null ? null : entity.Wearer;
            node = node != null ? node : entity;
            // A card scaled to nearly nothing (squared scale at or under 1e-6) is not animated,
            // though the sound below still plays.
            if (node != null && !node.IsBlank && node.transform.lossyScale.sqrMagnitude > 1e-6f)
            {
                ActivationOf(node).Activate(pushed.Trigger);
            }
            if (pushed.Trigger != Trigger.Chain)
            {
                Sounds.Play(SoundCue.EffectTrigger);
            }
        }

        /// <summary>A shown card with a model that sits in the hand or the revealed zone.</summary>
        private static bool UsedFromTheHand(CardEntity entity)
        {
            if (entity == null || entity.IsBlank || entity.Model == null)
            {
                return false;
            }
            var zone = entity.GetComponentInParent<CardZone>();
            return zone != null && (zone.Address.Kind == ZoneKind.Hand || zone.Address.Kind == ZoneKind.Revealed);
        }

        private static void Heard(CardEntity entity) => Sounds.Play(SoundCue.EffectTrigger);

        private static bool Piled(ZoneRef zone) => zone is ZoneRef.Discard || zone is ZoneRef.Exile;
    }
}
