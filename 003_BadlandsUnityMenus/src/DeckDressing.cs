using System;
using System.Collections.Generic;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Menus
{
    /// <summary>One sleeve the deck editor will wear: its key, its name, and its material class.</summary>
    public sealed class Sleeve
    {
        /// <summary>
        /// Instances are made only inside this assembly, so the list of sleeves is fixed to the
        /// table below.
        /// </summary>
        internal Sleeve(string key, string name, string materialClass)
        {
            Key = key;
            Name = name;
            MaterialClass = materialClass;
        }

        public string Key { get; }

        public string Name { get; }

        /// <summary>The material class the catalogue wears the sleeve in.</summary>
        public string MaterialClass { get; }
    }

    /// <summary>One playmat the deck editor will lay: its key and its name.</summary>
    public sealed class Playmat
    {
        internal Playmat(string key, string name)
        {
            Key = key;
            Name = name;
        }

        public string Key { get; }

        public string Name { get; }

        /// <summary>The resource path the table dresses the battle in.</summary>
        public string Resource => DeckDressing.PlaymatResource(Key);
    }

    /// <summary>One arena backdrop the deck editor will stand the battle against.</summary>
    public sealed class ArenaScenery
    {
        internal ArenaScenery(string key, string name)
        {
            Key = key;
            Name = name;
        }

        public string Key { get; }

        public string Name { get; }

        /// <summary>The resource path the arena shelf loads and carries for the battle.</summary>
        public string Resource => "Menus/arenas/" + Key;
    }

    /// <summary>
    /// Cosmetics dress a deck the way it is carried into a battle: the resource folders a deck's
    /// cosmetics resolve in, the reel's slot count, the choices on offer, and the cycle
    /// arithmetic the left-right reels share.
    /// </summary>
    public static class DeckDressing
    {
        /// <summary>The folder the deck editor's playmats live under.</summary>
        public const string PlaymatFolder = "Menus/playmats";

        /// <summary>The folder the deck editor's arena backdrops live under.</summary>
        public const string ArenaFolder = "Menus/arenas";

        /// <summary>The reel's visible slots.</summary>
        public const int ReelSlots = 5;

        /// <summary>The sleeves the deck editor may wear, in the order its reel shows them.</summary>
        public static readonly IReadOnlyList<Sleeve> Sleeves = new[]
        {
            new Sleeve("ember", "EMBER", "mat-sleeve-ember"),
            new Sleeve("gilded", "GILDED", "mat-sleeve-gilded"),
            new Sleeve("verdant", "VERDANT", "mat-sleeve-verdant"),
            new Sleeve("tidal", "TIDAL", "mat-sleeve-tidal"),
            new Sleeve("royal", "ROYAL", "mat-sleeve-royal"),
            new Sleeve("ashen", "ASHEN", "mat-sleeve-ashen"),
        };

        /// <summary>The playmats the deck editor may lay, read from the shelf the battle itself reads them from.</summary>
        public static IReadOnlyList<Playmat> Playmats
        {
            // A new list is built on every read from the shelf as it is now. With no shelf loaded
            // the list is empty, not null.
            get
            {
                var playmats = new List<Playmat>();
                TableDressingCatalogue table = TableDressingCatalogue.Current;
                if (table != null)
                    foreach (PlaymatEntry mat in table.Playmats)
                        playmats.Add(new Playmat(mat.Key, mat.Name));
                return playmats;
            }
        }

        /// <summary>The arena backdrops the deck editor may stand the battle against, in shelf order.</summary>
        public static IReadOnlyList<ArenaScenery> Arenas
        {
            // This is empty when no shelf is loaded, and in that case ArenaOf returns null for
            // every key.
            get
            {
                var arenas = new List<ArenaScenery>();
                TableDressingCatalogue table = TableDressingCatalogue.Current;
                if (table != null)
                    foreach (ArenaSceneryEntry scene in table.Arenas)
                        arenas.Add(new ArenaScenery(scene.Key, scene.Name));
                return arenas;
            }
        }

        /// <summary>
        /// A dressing name a renderer may set: the shared English for one of the keys the shelves
        /// speak over the wire, and the name itself otherwise - the album's names and a playmat's
        /// or a backdrop's are proper names, which no translation table speaks for.
        /// </summary>
        public static string Shown(string name)
        {
            // Only a name that MenuWords knows is translated. A null name becomes an empty string,
            // so renderers never receive null.
            return MenuWords.Knows(name) ? MenuWords.Say(name) : name ?? string.Empty;
        }

        /// <summary>The resource path the game loads a playmat at, by its key on the table shelf.</summary>
        public static string PlaymatResource(string key)
        {
            return PlaymatFolder + "/" + key;
        }

        /// <summary>
        /// The playmat a key names, or the first of the shelf when the key is unknown and the
        /// shelf is not empty. Null when the shelf is empty.
        /// </summary>
        public static Playmat PlaymatOf(string key)
        {
            IReadOnlyList<Playmat> playmats = Playmats;
            foreach (Playmat mat in playmats)
                if (string.Equals(mat.Key, key, StringComparison.Ordinal))
                    return mat;
            // This falls back to the first mat, so an unknown saved key silently shows the first
            // playmat and is saved back under that key on the next save.
            return playmats.Count > 0 ? playmats[0] : null;
        }

        /// <summary>The backdrop a key names, or null when the key is nothing or unknown.</summary>
        public static ArenaScenery ArenaOf(string key)
        {
            // A null key means no backdrop. It is not matched against the shelf and does not fall
            // back to the first entry, unlike PlaymatOf.
            if (key == null)
                return null;
            foreach (ArenaScenery scene in Arenas)
                if (string.Equals(scene.Key, key, StringComparison.Ordinal))
                    return scene;
            return null;
        }

        /// <summary>The sleeve a key names, or the first of the reel when the key is unknown: the editor reads sleeves by their slot, which is always a real one.</summary>
        public static Sleeve SleeveOf(string key)
        {
            // This is always in range because IndexOfSleeve returns 0 for an unknown key and the
            // sleeve table is never empty.
            return Sleeves[IndexOfSleeve(key)];
        }

        /// <summary>The reel slot a sleeve key names, or the first when the key is unknown.</summary>
        public static int IndexOfSleeve(string key)
        {
            for (int slot = 0; slot < Sleeves.Count; slot++)
                if (string.Equals(Sleeves[slot].Key, key, StringComparison.Ordinal))
                    return slot;
            return 0;
        }

        /// <summary>
        /// Steps a reel by a step, wrapping at both ends - the left-right reels are endless, so
        /// stepping through the sleeves never ends at a wall.
        /// </summary>
        public static int Step(int from, int by, int count)
        {
            // A count of zero would make the modulo below divide by zero.
            if (count <= 0)
                throw new ArgumentOutOfRangeException(nameof(count), count, "a reel of nothing cannot be stepped");
            // C# % keeps the sign of the dividend, so adding count brings a negative remainder
            // back into range. For example, from 0, by -1, count 6 gives (-1 % 6 + 6) % 6 = 5. A
            // from+by that overflows int wraps before the modulo is taken.
            return ((from + by) % count + count) % count;
        }
    }
}
