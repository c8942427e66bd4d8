namespace Badlands.Unity.Menus {
    using System.Collections.Generic;

    /// <summary>
    /// Which tutorials a player has finished, kept in their own profile as one
    /// comma-separated setting. A stored identifier is always one the build
    /// registers, so it needs no escaping.
    /// </summary>
    public static class TutorialRecord {
        /// <summary>Which tutorials this player has finished, in the order they did.</summary>
        public static IReadOnlyList<string> Finished(SettingsProfile profile) {
            return Read(profile);
        }

        /// <summary>
        /// Notes a tutorial as finished, repeats idempotent, and saved through
        /// the profile's own rules.
        /// </summary>
        public static void Record(SettingsProfile profile, string id) {
            var finished = Read(profile);
            // Record calls for a finished id are idempotent, and the first-finish order is kept.
            if (!finished.Contains(id)) {
                finished.Add(id);
            }
            profile.Set("tutorialsFinished", string.Join(",", finished));
        }

        static List<string> Read(SettingsProfile profile) {
            var finished = new List<string>();
            // Empty entries from an empty setting or stray commas are dropped, as are repeats, so
            // a damaged value still reads as a clean list.
            foreach (var entry in profile.Text("tutorialsFinished").Split(',')) {
                var id = entry.Trim();
                if (id.Length > 0 && !finished.Contains(id)) {
                    finished.Add(id);
                }
            }
            return finished;
        }
    }
}
