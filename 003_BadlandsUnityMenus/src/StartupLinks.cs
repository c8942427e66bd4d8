using System;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Holds a deep link that arrives before anything is listening for it,
    /// until it is handed over.
    /// </summary>
    public static class StartupLinks
    {
        /// <summary>
        /// Static, so a link that arrives before any menu exists is kept across scenes until handed
        /// over.
        /// </summary>
        static bool listening;
        static string held;

        /// <summary>Start holding deep links; later calls do nothing while listening.</summary>
        public static void Listen()
        {
            if (listening) return;
            listening = true;
            // Guarded by listening, so the handler is never added twice.
            Application.deepLinkActivated += Keep;
        }

        /// <summary>
        /// Stop listening and hand the held link, if any, to <paramref name="handle"/>.
        /// </summary>
        public static void HandOver(Action<string> handle)
        {
            if (listening) { listening = false; Application.deepLinkActivated -= Keep; }
            // Take then handle: a re-entrant hand-over finds the hold already empty.
            string url = held;
            held = null;
            if (url != null && handle != null) handle(url);
        }

        /// <summary>
        /// Only the latest link is kept; an earlier unhanded one is replaced.
        /// </summary>
        static void Keep(string url) { held = url; }
    }
}
