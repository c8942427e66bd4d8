/*
 * Shows a full-window loading screen from the first drawn frame, then swaps to the menus scene.
 * Awake records the start time and begins the startup clock, Update feeds it each frame's real
 * elapsed time, and OnGUI paints a dark backdrop with a "LOADING" title and an orange block
 * sliding along a faint track. Start waits one frame, logs the startup timings, tries to describe
 * the card set early, and then loads the menus scene in the background, updating the clock's
 * status until loading finishes.
 */
using System.Collections;
using System.Globalization;
using Badlands.Unity.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The first thing the game shows. As soon as it runs it draws a backdrop
    /// and the loading bar over the whole window. A frame later the menus'
    /// scene loads in the background and replaces it.
    /// </summary>
    public sealed class BootScreen : MonoBehaviour
    {
        private double awoke;
        /// <summary>
        /// -1 means no repaint has happened yet; if Start logs before the first repaint, the log
        /// shows -1.00.
        /// </summary>
        private double drawn = -1d;

        private void Awake()
        {
            // The start-up clock's first moment.
            awoke = Time.realtimeSinceStartupAsDouble;
            StartupLinks.Listen();
            StartupClock.Doing("boot");
        }

        private IEnumerator Start()
        {
            // Waiting one frame lets OnGUI draw the loading screen before the work below runs.
            yield return null;
            StartupClock.FirstFrame();
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "Badlands boot: scene awake at {0:0.00} s, drawing its first frame at {1:0.00} s, second frame at {2:0.00} s", awoke, drawn, Time.realtimeSinceStartupAsDouble));

            StartupClock.Doing("boot: describe ahead");
            try
            {
                // A failure here is only logged as a warning, so the menus still load.
                MenuShell.DescribeAhead(BaseSetOpening.Document());
            }
            catch (System.Exception ahead)
            {
                Debug.LogWarning("Badlands boot: the card set is described in the menus instead — " + ahead.Message);
            }

            StartupClock.Doing("boot: loading the menus");
            // Single mode replaces every loaded scene, this one included, once the menus activate.
            var loading = SceneManager.LoadSceneAsync("Menus", LoadSceneMode.Single);
            while (loading != null && !loading.isDone)
            {
                // Unity's progress stops at 0.9 until the scene activates, so from then on the
                // status shows the opening step.
                StartupClock.Doing(loading.progress < 0.9f ? "boot: loading the menus" : "boot: opening the menus");
                yield return null;
            }
        }

        // Fed every frame, not just the ones that draw.
        private void Update()
        {
            StartupClock.Frame(Time.unscaledDeltaTime);
            clock += Time.unscaledDeltaTime;
        }

        private void OnGUI()
        {
            // OnGUI is also called for layout and input events; drawing only on Repaint avoids
            // extra draws and marks only a frame that is actually shown.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            StartupClock.FirstFrame();
            if (drawn < 0)
            {
                // The moment this scene first shows, reported in the boot log.
                drawn = Time.realtimeSinceStartupAsDouble;
            }
            Draw(new Rect(0, 0, Screen.width, Screen.height), clock);
        }

        // The loading bar, sized and placed relative to the screen.
        private GUIStyle title;
        private float clock;

        private void Draw(Rect screen, float seconds)
        {
            // Scale against a 1344x840 reference, as the geometric mean of both ratios: a
            // 2688x1680 window gives sqrt(2*2)=2, so the track is 1016 px wide.
            var dpi = Mathf.Sqrt((screen.width / 1344f) * (screen.height / 840f));
            Fill(screen, Ground);
            var width = 508f * dpi;
            var x = screen.x + (screen.width - width) / 2f;
            var line = screen.yMax - 71f * dpi;
            Fill(new Rect(x - 26f * dpi, line - 98f * dpi, width + 52f * dpi, 112f * dpi), Plate);
            var track = new Rect(x, line - 4f * dpi, width, 4f * dpi);
            Fill(track, Track);
            Fill(new Rect(track.x + LoadingIndicator.Offset(seconds) * track.width, track.y, track.width * 0.2f, track.height), Accent);
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontStyle = FontStyle.Bold };
                title.normal.textColor = Color.white;
            }
            // The font never drops below 10: a scale of 0.4 gives 8, which is raised to 10.
            title.fontSize = Mathf.Max(10, Mathf.RoundToInt(20f * dpi));
            GUI.Label(new Rect(x, track.y - 80f * dpi, width, 40f * dpi), "LOADING", title);
        }

        private static void Fill(Rect where, Color32 colour)
        {
            // Restoring the tint keeps it from colouring later GUI calls.
            var before = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(where, Texture2D.whiteTexture);
            GUI.color = before;
        }

        public static readonly Color32 Ground = new Color32(12, 8, 6, 255);
        private static readonly Color32 Accent = new Color32(255, 140, 0, 255);
        private static readonly Color32 Track = new Color32(255, 255, 255, 20);
        private static readonly Color32 Plate = new Color32(11, 9, 8, 255);
    }
}
