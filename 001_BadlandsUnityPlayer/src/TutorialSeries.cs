using System;
using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// Where the on-device series lives and how its lessons are named —
    /// shared by every surface that reads them, so nothing hard-codes a
    /// path twice.
    /// </summary>
    public static class TutorialSeries
    {
        /// <summary>
        /// The series' folder inside Resources. A lesson is a file there.
        /// </summary>
        public const string Folder = "Tutorials";

        /// <summary>
        /// The lessons this build carries, in name order. Reads Resources,
        /// so it runs on the Unity main thread.
        /// </summary>
        public static IReadOnlyList<string> Ids()
        {
            var names = new List<string>();
            // Resources returns assets in no stated order, so the ordinal sort gives the same list
            // on every device and under every locale.
            foreach (var asset in Resources.LoadAll<TextAsset>(Folder))
            {
                names.Add(asset.name);
            }

            names.Sort(StringComparer.Ordinal);
            return names;
        }

        /// <summary>
        /// The lesson that follows <paramref name="id"/> in
        /// <paramref name="order"/>.
        /// </summary>
        /// <remarks>
        /// Null where no order is given, where the lesson is not in it, or
        /// for the order's last lesson.
        /// </remarks>
        public static string After(string id, IReadOnlyList<string> order)
        {
            if (order == null)
            {
                return null;
            }

            // The loop stops one short of the end, so the last lesson has no successor and order[i
            // + 1] stays in range; when ids repeat, the first match wins.
            for (var i = 0; i < order.Count - 1; i++)
            {
                if (string.Equals(order[i], id, StringComparison.Ordinal))
                {
                    return order[i + 1];
                }
            }

            return null;
        }
    }
}
