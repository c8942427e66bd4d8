/*
 * Outside the editor, creates a hidden object before the first scene loads that persists across
 * scenes. It reports the window's focus state to BackgroundPacing and passes ResumeRule how long
 * each pause lasted.
 */
using System;
using UnityEngine;
namespace Badlands.Unity.Player
{
	public sealed class ClientLifecycle : MonoBehaviour
	{
		bool focused = true;
		DateTime? pausedAt;
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void AtStartup()
		{
			Install();
		}
		public static ClientLifecycle Install()
		{
			if (Application.isEditor) return null;
			GameObject host = new GameObject("client lifecycle");
			// Hidden and not saved, so it stays out of the hierarchy and is never written into a
			// scene.
			host.hideFlags = HideFlags.HideAndDontSave;
			DontDestroyOnLoad(host);
			return host.AddComponent<ClientLifecycle>();
		}
		void Awake()
		{
			focused = Application.isFocused;
			Tell();
		}
		void OnApplicationFocus(bool hasFocus)
		{
			focused = hasFocus;
			Tell();
		}
		void OnApplicationPause(bool pausing)
		{
			// Only a resume that follows a recorded pause reports a duration.
			if (pausing) pausedAt = DateTime.UtcNow;
			else
			{
				if (pausedAt.HasValue) ResumeRule.Resumed(DateTime.UtcNow - pausedAt.Value);
				pausedAt = null;
			}
		}
		void Update()
		{
			// While unfocused, the state is reported every frame, because the window can become
			// hidden or visible again without any focus event.
			if (!focused) Tell();
		}
		void Tell()
		{
			BackgroundPacing.Report(focused ? WindowState.Focused : (BackgroundPacing.ReadHidden() ? WindowState.Hidden : WindowState.Unfocused));
		}
	}
}
