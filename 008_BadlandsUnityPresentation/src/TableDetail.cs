using System.Collections.Generic;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Whether the table is drawn in reduced detail: it is while anything holds it so, and at
    /// full detail once the last holder lets go.
    /// </summary>
    internal static class TableDetail
    {
        private static readonly HashSet<object> holders = new HashSet<object>();

        /// <summary>Whether anything holds the table at reduced detail.</summary>
        internal static bool Reduced => holders.Count > 0;

        /// <summary>Holds the table at reduced detail for <paramref name="holder"/>, or lets go.</summary>
        internal static void Hold(object holder, bool held)
        {
            if (held) holders.Add(holder);
            else holders.Remove(holder);
        }
    }
}
