using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Which cards have effects standing on the stack, in the order they were pushed, read from
    /// the presenter's view each advance. A card the cast stage shows is marked as the staged
    /// card in place of its board entity.
    /// </summary>
    public sealed class StackMarks : IDisposable
    {
        private readonly DuelPresenter board;
        private readonly Func<CardEntity, Transform> staged;
        private readonly List<Transform> marked = new List<Transform>();
        private readonly List<int> links = new List<int>();

        public StackMarks(DuelPresenter presenter, Func<CardEntity, Transform> staged)
        {
            board = presenter ?? throw new ArgumentNullException(nameof(presenter));
            this.staged = staged;
        }

        /// <summary>The cards marked, bottom of the stack first: the staged card where the stage shows one.</summary>
        public IReadOnlyList<Transform> Marked => marked;

        /// <summary>For each marked card, its link on the chain, counted from 1 at the bottom.</summary>
        public IReadOnlyList<int> Links => links;

        public void Advance(float seconds)
        {
            marked.Clear();
            links.Clear();
            if (!board.HasView) return;
            IReadOnlyList<Resolvable> stack = board.Stack;
            for (int at = 0; at < stack.Count; at++)
            {
                if (!(stack[at] is Resolvable.PendingEffect pending)) continue;
                CardEntity card = board.EntityFor(pending.Card);
                if (card == null) continue;
                Transform seen = staged?.Invoke(card);
                marked.Add(seen != null ? seen : card.transform);
                links.Add(at + 1);
            }
        }

        public void Dispose()
        {
            marked.Clear();
            links.Clear();
        }
    }
}
