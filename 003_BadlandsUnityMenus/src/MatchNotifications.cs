using System;
using System.Text.Json;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// What a ranked search needs to be watched and its match offer announced.
    /// </summary>
    public sealed class MatchWatchStart
    {
        public MatchWatchStart(string baseUrl, string bearer, string searchingTitle, string offerTitle,
            string offerBody, string offersChannel, string searchChannel)
        {
            BaseUrl = baseUrl;
            Bearer = bearer;
            SearchingTitle = searchingTitle;
            OfferTitle = offerTitle;
            OfferBody = offerBody;
            OffersChannel = offersChannel;
            SearchChannel = searchChannel;
        }

        public string BaseUrl { get; }

        public string Bearer { get; }

        public string SearchingTitle { get; }

        public string OfferTitle { get; }

        public string OfferBody { get; }

        public string OffersChannel { get; }

        public string SearchChannel { get; }

        public override string ToString() => "a ranked search watched at " + BaseUrl;
    }

    /// <summary>
    /// Picks the match offer notifications for the running platform and keeps whether the player was
    /// already asked to allow them.
    /// </summary>
    public static class MatchNotifications
    {
        public const string AskedKey = "badlands.matchNotifications.asked";

        public static IMatchNotifications Host { get; set; }

        /// <summary>
        /// Runs before any scene loads, so Host is set before menus read it.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Install() => Host = For(Application.platform);

        /// <summary>
        /// The notifications for a platform, <c>null</c> where there are none: macOS and Windows players
        /// get a native toast whose click brings the game window back.
        /// </summary>
        public static IMatchNotifications For(RuntimePlatform platform)
        {
            // Editor and every other platform get no notifications, and callers must handle null.
            if (platform == RuntimePlatform.OSXPlayer)
                return new DesktopMatchNotifications(
                    new MacMatchToast(Badlands.Unity.Player.MacWindowAttention.Restore));
            if (platform == RuntimePlatform.WindowsPlayer)
                return new DesktopMatchNotifications(
                    new WindowsMatchToast(Badlands.Unity.Player.WindowsWindowAttention.Ask));
            return null;
        }

        public static bool Asked()
        {
            try
            {
                // Only exactly 1 counts as asked; a missing key reads as 0.
                return PlayerPrefs.GetInt(AskedKey, 0) == 1;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("whether notifications were asked for could not be read: " + exception.Message);
                // When the flag cannot be read the player is treated as already asked, so a broken
                // store never repeats the prompt.
                return true;
            }
        }

        public static void RecordAsked()
        {
            try
            {
                PlayerPrefs.SetInt(AskedKey, 1);
                // Saved at once so a crash right after the prompt does not bring it back next
                // launch.
                PlayerPrefs.Save();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("that notifications were asked for could not be kept: " + exception.Message);
            }
        }
    }
}
