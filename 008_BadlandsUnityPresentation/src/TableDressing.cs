using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Badlands.Unity.Presentation;

/// <summary>
/// The table's scenery and mat choice, dressed from the catalogue.
///
/// <para>The screen carries a mat controller for the near playmat and one for
/// the far one. A dressing puts the chosen playmat's material and tap sound onto
/// each, falling back to the default playmat for a key the catalogue does not
/// hold. The divider between the two is shown unless both ends wear the default
/// playmat.</para>
///
/// <para>The arenas stand as instanced prefabs behind the table, the near one as
/// authored and the far one turned to face the other way, each moved off the
/// pointer layer so tapping them does nothing. A key with no arena stands nothing
/// on that side.</para>
///
/// <para>With no catalogue to read from, nothing is dressed.</para>
/// </summary>
public sealed class TableDressing : MonoBehaviour
{
    /// <summary>The layer the scenery stands on, which raycasts ignore.</summary>
    public const int IgnoreRaycastLayer = 2;

    /// <summary>The name of the root the near arena's prefab stands under.</summary>
    public const string NearSceneryName = "Near arena scenery";

    /// <summary>The name of the root the far arena's prefab stands under.</summary>
    public const string FarSceneryName = "Far arena scenery";

    [SerializeField] private MatController nearMat;
    [SerializeField] private MatController farMat;
    [SerializeField] private TableDressingCatalogue catalogue;
    [SerializeField] private Renderer divider;

    private GameObject near;
    private GameObject far;

    /// <summary>The near end's mat controller.</summary>
    public MatController NearMat { get => nearMat; set => nearMat = value; }

    /// <summary>The far end's mat controller.</summary>
    public MatController FarMat { get => farMat; set => farMat = value; }

    /// <summary>The divider between the mats; shown unless both ends wear the
    /// default playmat.</summary>
    public Renderer Divider { get => divider; set => divider = value; }

    /// <summary>The near arena's scenery root; null while none stands.</summary>
    public GameObject NearScenery => near;

    /// <summary>The far arena's scenery root; null while none stands.</summary>
    public GameObject FarScenery => far;

    /// <summary>
    /// A catalogue set on this component wins over the shared one, so a scene can dress from its
    /// own pool without touching the substitute.
    /// </summary>
    private TableDressingCatalogue Catalogue =>
        catalogue != null ? catalogue : TableDressingCatalogue.Current;

    /// <summary>Dresses both ends with the named playmats and arenas, replacing
    /// any scenery stood by an earlier dressing.</summary>
    public void Dress(string nearPlaymat, string farPlaymat, string nearArena, string farArena)
    {
        // Read once so both mats and both arenas resolve against the same catalogue even if the
        // substitute changes during the dressing.
        TableDressingCatalogue from = Catalogue;
        // The near result only says whether the near end wears the default; it is combined with
        // the far result for the divider.
        bool nearShipped = Wear(nearMat, from, nearPlaymat, far: false);
        bool farShipped = Wear(farMat, from, farPlaymat, far: true);

        if (divider != null)
        {
            // Hidden only when both ends wear the default playmat; with no catalogue both report
            // true, so the divider is hidden.
            divider.enabled = !(nearShipped && farShipped);
        }

        // Earlier scenery goes before new roots stand, so a repeated dressing never leaves two
        // roots under the same name.
        Release(ref near);
        Release(ref far);
        // The near arena faces the player; the far one is turned to face the
        // other end of the table.
        near = Stand(from, nearArena, NearSceneryName, Quaternion.identity);
        // Rotated half a turn about the vertical axis so the far arena faces the near end.
        far = Stand(from, farArena, FarSceneryName, Quaternion.Euler(0f, 180f, 0f));
    }

    /// <summary>The table dressing in the scene a board stands in; null when the
    /// board is null, its scene is not loaded, or the scene has none.</summary>
    public static TableDressing Of(Component board)
    {
        if (board == null)
        {
            return null;
        }

        // A board that is a prefab asset or lives in an unloaded scene has no usable scene, so the
        // search is skipped.
        Scene scene = board.gameObject.scene;
        if (!scene.IsValid() || !scene.isLoaded)
        {
            return null;
        }

        foreach (GameObject root in scene.GetRootGameObjects())
        {
            // Inactive objects are searched too, so a disabled dressing is still found.
            TableDressing dress = root.GetComponentInChildren<TableDressing>(true);
            if (dress != null)
            {
                return dress;
            }
        }

        return null;
    }

    /// <summary>Moves every object under a scenery root onto the Ignore Raycast
    /// layer, so the pointer passes through it.</summary>
    public static void KeepOffThePointer(GameObject scenery)
    {
        // Inactive children are included so objects enabled later also stay off the pointer.
        foreach (Transform joint in scenery.GetComponentsInChildren<Transform>(true))
        {
            joint.gameObject.layer = IgnoreRaycastLayer;
        }
    }

    /// <summary>
    /// Scenery roots are parented here but released explicitly so the fields never point at
    /// destroyed objects.
    /// </summary>
    private void OnDestroy()
    {
        Release(ref near);
        Release(ref far);
    }

    private static bool Wear(
        MatController mat, TableDressingCatalogue from, string key, bool far)
    {
        if (from == null)
        {
            // Reported as the default so that, with no catalogue, the divider stays hidden.
            return true;
        }

        PlaymatEntry playmat = from.Playmat(key);
        // Compared by reference: an unknown key or a playmat with no material resolves to the
        // default entry itself and counts as shipped.
        bool shipped = playmat == from.DefaultPlaymat;
        if (mat == null)
        {
            // The shipped result still feeds the divider even when this end has no controller.
            return shipped;
        }

        mat.Wear(
            from.PlaymatMaterial(key, far),
            shipped,
            TableDressingCatalogue.TapSound(playmat?.Key));
        return shipped;
    }

    private GameObject Stand(
        TableDressingCatalogue from, string key, string called, Quaternion turned)
    {
        // Arena returns null for an unknown key or a missing prefab, so that side stands nothing.
        ArenaSceneryEntry entry = from == null ? null : from.Arena(key);
        if (entry == null)
        {
            return null;
        }

        GameObject root = new GameObject(called);
        // Parented without keeping world position so the root sits at this component's local
        // origin.
        root.transform.SetParent(transform, false);
        // World position is set to zero after parenting, so the root stands at the world origin
        // whatever this component's position is.
        root.transform.SetPositionAndRotation(Vector3.zero, turned);
        root.transform.localScale = Vector3.one;
        GameObject scenery = Instantiate(entry.Prefab, root.transform, false);
        scenery.name = entry.Key;
        // Applied to the root after instancing so every object in the prefab instance is moved off
        // the pointer.
        KeepOffThePointer(root);
        // Flags keep the generated scenery out of saved scenes and builds, since a dressing
        // rebuilds it.
        SetHideFlags(root, HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild);
        return root;
    }

    private static void SetHideFlags(GameObject root, HideFlags flags)
    {
        List<Transform> joints = new List<Transform>();
        root.GetComponentsInChildren(true, joints);
        foreach (Transform joint in joints)
        {
            joint.gameObject.hideFlags = flags;
        }
    }

    private static void Release(ref GameObject scenery)
    {
        if (scenery == null)
        {
            return;
        }

        // Destroy is deferred to the end of the frame and only allowed while playing; in edit mode
        // the object must go at once.
        if (Application.isPlaying)
        {
            Destroy(scenery);
        }
        else
        {
            DestroyImmediate(scenery);
        }

        // Cleared through the ref so the caller's field never holds a destroyed object.
        scenery = null;
    }
}
