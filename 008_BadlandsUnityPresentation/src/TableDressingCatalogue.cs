using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation;

/// <summary>
/// The pool the table is dressed from: each playmat's material and each arena's
/// prefab, with a key and a display name on each.
///
/// <para>A duel's dressing names these entries by key; the catalogue resolves a
/// key into the material a mat wears or the prefab an arena stands.</para>
///
/// <para>The shipped catalogue is loaded from the <see cref="Resources"/> asset
/// <c>TableDressingCatalogue</c>, the default playmat first and the first arena
/// first.</para>
/// </summary>
[CreateAssetMenu(
    menuName = "Badlands/Table dressing catalogue", fileName = "TableDressingCatalogue")]
public sealed class TableDressingCatalogue : ScriptableObject
{
    /// <summary>The key of the default playmat.</summary>
    public const string DefaultPlaymatKey = "default";

    /// <summary>The catalogue's path inside any Resources folder.</summary>
    public const string ResourceName = "TableDressingCatalogue";

    /// <summary>
    /// The order matters: the first playmat is the default one.
    /// </summary>
    [SerializeField]
    private List<PlaymatEntry> playmats = new List<PlaymatEntry>();

    [SerializeField]
    private List<ArenaSceneryEntry> arenas = new List<ArenaSceneryEntry>();

    [SerializeField]
    private Material opposingDefault;

    /// <summary>
    /// Loaded once on first use and cached for later reads.
    /// </summary>
    private static TableDressingCatalogue shipped;
    /// <summary>
    /// When set, wins over the shipped catalogue.
    /// </summary>
    private static TableDressingCatalogue substitute;

    /// <summary>The catalogue in use: the substitute when one is set, otherwise
    /// the shipped one loaded from Resources.</summary>
    public static TableDressingCatalogue Current
    {
        get
        {
            if (substitute != null)
            {
                return substitute;
            }

            if (shipped == null)
            {
                shipped = Resources.Load<TableDressingCatalogue>(ResourceName);
            }

            return shipped;
        }
    }

    /// <summary>
    /// Points <see cref="Current"/> at another catalogue until disposed, after
    /// which the previous substitute is restored.
    /// </summary>
    public static System.IDisposable Substitute(TableDressingCatalogue catalogue)
    {
        // The previous substitute is captured so nested substitutions unwind in reverse order.
        TableDressingCatalogue was = substitute;
        substitute = catalogue;
        // Setting back to the captured value, not to null, restores an outer substitute.
        return new Restore(() => substitute = was);
    }

    /// <summary>Every playmat, the default first.</summary>
    public IReadOnlyList<PlaymatEntry> Playmats => playmats;

    /// <summary>Every arena.</summary>
    public IReadOnlyList<ArenaSceneryEntry> Arenas => arenas;

    /// <summary>The default playmat, the first in the list; null on an empty
    /// catalogue.</summary>
    public PlaymatEntry DefaultPlaymat => playmats.Count == 0 ? null : playmats[0];

    /// <summary>
    /// The sound a tap on the mat under this key makes; any other key, null
    /// included, gets the plain tap.
    /// </summary>
    public static SoundCue TapSound(string key)
    {
        // Keys are matched exactly and case-sensitively; a key without a case here gets the plain
        // tap.
        return key switch
        {
            "temple-of-the-phoenix" => SoundCue.MatTapTempleOfThePhoenix,
            "the-colosseum" => SoundCue.MatTapTheColosseum,
            "sky-palace" => SoundCue.MatTapSkyPalace,
            "the-dark-woods" => SoundCue.MatTapTheDarkWoods,
            "superfactory" => SoundCue.MatTapSuperfactory,
            "graveyard" => SoundCue.MatTapGraveyard,
            _ => SoundCue.MatTap
        };
    }

    /// <summary>
    /// The material the far end wears in place of the default playmat's own;
    /// null to use the default's.
    /// </summary>
    public Material OpposingDefault
    {
        get => opposingDefault;
        set => opposingDefault = value;
    }

    /// <summary>The material a mat wears, resolved for the end of the table it
    /// stands at: the <see cref="OpposingDefault"/> for the default playmat at the
    /// far end when there is one, its own material otherwise; null on an empty
    /// catalogue.</summary>
    public Material PlaymatMaterial(string key, bool far)
    {
        // Playmat already falls back to the default, so null here only means the catalogue holds
        // no playmats.
        PlaymatEntry entry = Playmat(key);
        if (entry == null)
        {
            return null;
        }

        // Only the default playmat at the far end takes the opposing material; a chosen playmat
        // wears its own at either end.
        return far && entry == DefaultPlaymat && opposingDefault != null
            ? opposingDefault
            : entry.Material;
    }

    /// <summary>The playmat under this key; null when none is.</summary>
    public PlaymatEntry FindPlaymat(string key)
    {
        if (key == null)
        {
            return null;
        }

        foreach (PlaymatEntry entry in playmats)
        {
            // Null entries are skipped, and keys are compared ordinally, so case and culture
            // matter.
            if (entry != null
                && string.Equals(entry.Key, key, System.StringComparison.Ordinal))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>The arena under this key; null when none is.</summary>
    public ArenaSceneryEntry FindArena(string key)
    {
        if (key == null)
        {
            return null;
        }

        foreach (ArenaSceneryEntry entry in arenas)
        {
            if (entry != null
                && string.Equals(entry.Key, key, System.StringComparison.Ordinal))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// The playmat under this key when it has a material, otherwise the default.
    /// Null only on an empty catalogue.
    /// </summary>
    public PlaymatEntry Playmat(string key)
    {
        PlaymatEntry entry = FindPlaymat(key);
        // A listed playmat without a material is treated as unknown and falls back to the default.
        return entry == null || entry.Material == null ? DefaultPlaymat : entry;
    }

    /// <summary>The arena under this key when it has a prefab; null otherwise.</summary>
    public ArenaSceneryEntry Arena(string key)
    {
        ArenaSceneryEntry entry = FindArena(key);
        // An arena without a prefab counts as absent, so nothing stands for it.
        if (entry == null || entry.Prefab == null)
        {
            return null;
        }

        return entry;
    }

    /// <summary>
    /// Adds a playmat under this key, or gives the one already there the new
    /// name and material.
    /// </summary>
    public PlaymatEntry PutPlaymat(string key, string name, Material material)
    {
        // Keys are unique by this lookup: a repeated key updates the first match rather than
        // adding a second entry.
        PlaymatEntry existing = FindPlaymat(key);
        if (existing == null)
        {
            existing = new PlaymatEntry(key, name, material);
            // New playmats go to the end, so the default, at index 0, is never displaced by an
            // add.
            playmats.Add(existing);
            return existing;
        }

        existing.Name = name;
        existing.Material = material;
        return existing;
    }

    /// <summary>
    /// Adds an arena the way <see cref="PutPlaymat"/> adds a playmat.
    /// </summary>
    public ArenaSceneryEntry PutArena(string key, string name, GameObject prefab)
    {
        // A repeated key updates the first matching arena in place.
        ArenaSceneryEntry existing = FindArena(key);
        if (existing == null)
        {
            existing = new ArenaSceneryEntry(key, name, prefab);
            arenas.Add(existing);
            return existing;
        }

        existing.Name = name;
        existing.Prefab = prefab;
        return existing;
    }

    private sealed class Restore : System.IDisposable
    {
        private System.Action undo;

        internal Restore(System.Action undo)
        {
            this.undo = undo;
        }

        public void Dispose()
        {
            // The undo is dropped after its first run, so disposing twice restores only once.
            undo?.Invoke();
            undo = null;
        }
    }
}

/// <summary>One playmat: the material a table wears, its display name, and the
/// key a dressing names it by.</summary>
[System.Serializable]
public sealed class PlaymatEntry
{
    [SerializeField] private string key;
    [SerializeField] private string name;
    [SerializeField] private Material material;

    public PlaymatEntry(string key, string name, Material material)
    {
        this.key = key;
        this.name = name;
        this.material = material;
    }

    /// <summary>The key a dressing names it by.</summary>
    public string Key => key;

    /// <summary>The display name.</summary>
    public string Name { get => name; set => name = value; }

    /// <summary>The material the table wears.</summary>
    public Material Material { get => material; set => material = value; }
}

/// <summary>One arena: the prefab standing behind the table, its display name,
/// and the key a dressing names it by.</summary>
[System.Serializable]
public sealed class ArenaSceneryEntry
{
    [SerializeField] private string key;
    [SerializeField] private string name;
    [SerializeField] private GameObject prefab;

    public ArenaSceneryEntry(string key, string name, GameObject prefab)
    {
        this.key = key;
        this.name = name;
        this.prefab = prefab;
    }

    /// <summary>The key a dressing names it by.</summary>
    public string Key => key;

    /// <summary>The display name.</summary>
    public string Name { get => name; set => name = value; }

    /// <summary>The prefab instanced behind the table.</summary>
    public GameObject Prefab { get => prefab; set => prefab = value; }
}
