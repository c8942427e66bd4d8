using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Scene loading for a crossing, driven by Unity's <see cref="SceneManager"/>. Loads are
    /// asynchronous throughout. A scene asked for with <see cref="ICrossingScenes.LoadWithheld"/> is
    /// loaded additively without being let activate. It only activates when
    /// <see cref="ICrossingScenes.Activate"/> is called for it. A single load is let activate and
    /// replaces every other scene.
    /// </summary>
    public sealed class UnityScenes : ICrossingScenes, IDisposable
    {
        private readonly Dictionary<ulong, AsyncOperation> withheld = new Dictionary<ulong, AsyncOperation>();

        /// <summary>Scene loading that reports each scene loaded.</summary>
        public UnityScenes()
        {
            SceneManager.sceneLoaded += Heard;
        }

        /// <inheritdoc />
        public event Action<ulong> Loaded;

        /// <inheritdoc />
        public ulong Active => SceneManager.GetActiveScene().handle.GetRawData();

        /// <inheritdoc />
        public ulong LoadWithheld(string scene)
        {
            AsyncOperation loading = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            if (loading == null) return 0;
            // The load stops just short of finishing until activation is allowed, and its scene
            // shows up in the scene list at once.
            loading.allowSceneActivation = false;
            // The scene a load has just begun is the last in the scene list, so its handle is taken
            // from there.
            ulong handle = Newest();
            withheld[handle] = loading;
            return handle;
        }

        /// <inheritdoc />
        public void Activate(ulong scene)
        {
            // A handle this does not hold needs nothing done.
            if (!withheld.TryGetValue(scene, out AsyncOperation loading)) return;
            // The handle is removed first, so activating it a second time does nothing.
            withheld.Remove(scene);
            loading.allowSceneActivation = true;
        }

        /// <inheritdoc />
        public ulong LoadSingle(string scene)
        {
            // A single load is not held back and replaces every other scene.
            return SceneManager.LoadSceneAsync(scene, LoadSceneMode.Single) != null ? Newest() : 0;
        }

        /// <inheritdoc />
        public void MakeActive(ulong scene)
        {
            SceneManager.SetActiveScene(Find(scene));
        }

        /// <inheritdoc />
        public void SwitchOff(ulong scene)
        {
            Scene found = Find(scene);
            // A scene that is not loaded has no root objects to switch off.
            if (!found.IsValid() || !found.isLoaded) return;
            foreach (GameObject cameraObject in found.GetRootGameObjects())
            {
                // Every root object is switched off, so the whole scene stops running and rendering.
                cameraObject.SetActive(false);
            }
        }

        /// <inheritdoc />
        public void Unload(ulong scene, Action unloaded)
        {
            Scene found = Find(scene);
            // The callback is always called, even when there is nothing to unload. Otherwise a
            // caller waiting on it, such as the list being let go of, would never clear.
            if (!found.IsValid()) { unloaded?.Invoke(); return; }
            AsyncOperation unloading = SceneManager.UnloadSceneAsync(found);
            if (unloading == null) { unloaded?.Invoke(); return; }
            unloading.completed += _ => unloaded?.Invoke();
        }

        /// <inheritdoc />
        public void ReleaseUnusedAssets()
        {
            Resources.UnloadUnusedAssets();
        }

        /// <inheritdoc />
        public Scene Find(ulong scene)
        {
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                Scene candidate = SceneManager.GetSceneAt(index);
                // The handle is compared by its raw value, because the crossing keeps scenes only
                // as numbers.
                if (candidate.handle.GetRawData() == scene) return candidate;
            }
            // The default Scene is not valid, and SwitchOff and Unload check for that.
            return default;
        }

        /// <summary>Stop hearing scene loads.</summary>
        public void Dispose()
        {
            SceneManager.sceneLoaded -= Heard;
        }

        /// <summary>The handle of the scene that was set up last, which is the one a load just asked
        /// for.</summary>
        private static ulong Newest()
        {
            // This assumes at least one scene is loaded, and that the newest one is last in the
            // list.
            return SceneManager.GetSceneAt(SceneManager.sceneCount - 1).handle.GetRawData();
        }

        private void Heard(Scene scene, LoadSceneMode mode)
        {
            // Every scene loaded is reported, including ones this class did not load, and the
            // listener filters them by handle.
            Loaded?.Invoke(scene.handle.GetRawData());
        }
    }

    /// <summary>
    /// The shared assets a crossing is drawn with: the markup of its plate and the settings of its
    /// panel. Put in a game's Resources, where a crossing finds it on its own.
    /// </summary>
    public sealed class SceneCrossingAssets : UnityEngine.ScriptableObject
    {
        /// <summary>The name the assets are found under in a resources folder.</summary>
        public const string ResourceName = "SceneCrossing";

        /// <summary>The markup the crossing's plate is built from.</summary>
        [UnityEngine.SerializeField] private UnityEngine.UIElements.VisualTreeAsset plate;
        /// <summary>The settings of the panel the crossing is drawn in.</summary>
        [UnityEngine.SerializeField] private UnityEngine.UIElements.PanelSettings panel;

        /// <summary>The plate's markup.</summary>
        public UnityEngine.UIElements.VisualTreeAsset Plate => plate;
        /// <summary>The panel settings.</summary>
        public UnityEngine.UIElements.PanelSettings Panel => panel;

        /// <summary>The crossing's assets from a resources folder, or null where a game has none.</summary>
        public static SceneCrossingAssets Load()
        {
            return UnityEngine.Resources.Load<SceneCrossingAssets>(ResourceName);
        }
    }
}
