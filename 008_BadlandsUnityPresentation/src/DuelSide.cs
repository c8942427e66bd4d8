using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed class DuelSide : MonoBehaviour
    {
        /// <summary>The answers held by this side.</summary>
        private readonly List<AnswerAffordance> answers = new List<AnswerAffordance>();

        /// <summary>The side's chair.</summary>
        public PlayerId Player { get; private set; }

        /// <summary>The answers the side is holding right now.</summary>
        public IReadOnlyList<AnswerAffordance> Answers => answers;

        /// <summary>
        /// The same list as Answers but writable, for the presentation code in this assembly.
        /// </summary>
        internal List<AnswerAffordance> AnswerEntries => answers;

        internal void Stand(PlayerId whose)
        {
            // The chair is set here rather than in the inspector, so it is default until Stand is
            // called.
            Player = whose;
        }
    }
}
