using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Where the scene crossing lives. It is not a scene object: it has a document and a panel of
    /// its own, kept across scene loads and sorted above the rest of the screen.
    /// </summary>
    [AddComponentMenu("")]
    internal sealed class SceneCrossingHost : MonoBehaviour
    {
        SceneCrossingAssets assets;
        PanelSettings panel;
        UIDocument document;
        VectorImage logo;
        UnityScenes scenes;
        SceneCrossing crossing;

        /// <summary>
        /// Built once per app. Returns null when the crossing's assets are missing.
        /// </summary>
        internal static SceneCrossing Make()
        {
            SceneCrossingAssets assets = SceneCrossingAssets.Load();
            if (assets == null || assets.Plate == null || assets.Panel == null)
            {
                Debug.LogError("the scene crossing has nothing to draw: Resources/SceneCrossing" +
                    " is missing, or names no plate document or no panel settings");
                return null;
            }

            GameObject host = new GameObject("scene crossing");
            // The host stays inactive while its components are added, so none of them wakes before
            // its fields are set.
            host.SetActive(false);
            Object.DontDestroyOnLoad(host);

            // The panel is a copy, so raising its sorting order leaves the shared asset untouched;
            // OnDestroy destroys only this copy.
            PanelSettings panel = TouchLayout.Copy(assets.Panel);
            panel.name = "scene crossing panel";
            // Sorted at 1000 so the crossing draws over every other panel on screen.
            panel.sortingOrder = SceneCrossing.PanelSortingOrder;
            panel.hideFlags = HideFlags.DontUnloadUnusedAsset;

            UIDocument document = host.AddComponent<UIDocument>();
            document.panelSettings = panel;

            SceneCrossingHost made = host.AddComponent<SceneCrossingHost>();
            made.assets = assets;
            made.panel = panel;
            made.document = document;
            made.logo = Resources.Load<VectorImage>("Menus/images/Simple Logo Alt");

            // Activated only once the document has its panel and the host has its fields.
            host.SetActive(true);
            TouchLayout.Prepare(document, true);

            made.scenes = new UnityScenes();
            made.crossing = new SceneCrossing(made.scenes, new CrossingPlate(document.rootVisualElement, assets.Plate));
            return made.crossing;
        }

        void Update()
        {
            // Update does nothing until Make has finished wiring the crossing.
            if (crossing == null) return;
            SafeArea.Keep(document.rootVisualElement);
            // Unscaled time keeps the crossing moving when the game's time scale is zero.
            crossing.Tick(Time.unscaledDeltaTime);
        }

        void OnDestroy()
        {
            // The crossing is disposed before the scenes it was built on.
            crossing?.Dispose();
            crossing = null;
            scenes?.Dispose();
            scenes = null;
            if (panel != null) Object.Destroy(panel);
        }
    }
}
