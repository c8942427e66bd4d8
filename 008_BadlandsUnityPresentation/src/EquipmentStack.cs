using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Lays attached equipment over its host. Each piece is turned a quarter turn and spread along the host's
    /// length. Each piece also sits one depth step further than the one before it.
    /// </summary>
    [System.Serializable]
    public sealed class EquipmentStack
    {
        /// <summary>The default depth step between successive pieces.</summary>
        private const float DefaultDepthStep = 0.03f;

        /// <summary>The rotation, in degrees about the z axis, given to each piece.</summary>
        private const float QuarterTurn = 90f;

        /// <summary>How far apart in depth each piece of equipment is laid from the last.</summary>
        [SerializeField]
        private float depthStep = DefaultDepthStep;

        /// <summary>How far apart in depth each piece of equipment is laid from the last.</summary>
        public float DepthStep => depthStep;

        /// <summary>Stack the pieces given as card entities.</summary>
        internal void LayOut(IReadOnlyList<CardEntity> equipment, float cardWidth, float cardHeight)
        {
            Transform[] pieces = new Transform[equipment.Count];

            for (int i = 0; i < equipment.Count; i++)
            {
                pieces[i] = equipment[i].transform;
            }

            LayOut(pieces, cardWidth, cardHeight);
        }

        /// <summary>
        /// Lay the pieces against a host of that size. They are spread evenly from +reach to -reach along its length.
        /// </summary>
        internal void LayOut(IReadOnlyList<Transform> equipment, float cardWidth, float cardHeight)
        {
            float reach = Reach(equipment.Count, cardWidth, cardHeight);
            // With 3 pieces on a 1 by 1.4 host, reach is 0.2 and spread 0.2, giving y = 0.2, 0,
            // -0.2. One piece sits at the centre.
            float spread = equipment.Count < 2 ? 0f : 2f * reach / (equipment.Count - 1);

            for (int i = 0; i < equipment.Count; i++)
            {
                Transform piece = equipment[i];

                // Depth starts one step out, so even the first piece clears the host at 0; each
                // later piece is one step further along +z.
                piece.localPosition = new Vector3(0f, reach - i * spread, (i + 1) * depthStep);
                piece.localRotation = Quaternion.Euler(0f, 0f, QuarterTurn);
            }
        }

        /// <summary>
        /// How far from the host's centre the outermost pieces sit. This is half the difference between the host's
        /// height and width, or zero for fewer than two pieces.
        /// </summary>
        private static float Reach(int pieces, float cardWidth, float cardHeight)
        {
            // Turned a quarter, a piece's width lies along the host's length, so the spare length
            // is height minus width. A host wider than tall gives a negative reach and reverses
            // the order.
            return pieces < 2 ? 0f : (cardHeight - cardWidth) / 2f;
        }
    }
}
