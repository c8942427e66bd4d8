using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>Shader warm-up work the startup loading screen drives, one step a frame.</summary>
    public interface IWarmupSource
    {
        /// <summary>Finds what there is to warm and asks for the first batch.</summary>
        void Begin();
        /// <summary>Collects a finished batch and asks for the next.</summary>
        void Step();
        int Warmed { get; }
        int Total { get; }
        bool Finished { get; }
    }

    /// <summary>How far a card-art download pass has come.</summary>
    public interface ICardArtProgress
    {
        int FacesToFetch { get; }
        int FacesDone { get; }
        CardArtPassState State { get; }
        /// <summary>Raised whenever any of the above changes.</summary>
        event Action Changed;
    }

    /// <summary>How matchmaking lets the player know a match was found while they look elsewhere.</summary>
    public interface IMatchNotifications
    {
        /// <summary>Gets the device ready, asking the player's leave when <paramref name="ask"/>.</summary>
        Task<string> ReadyAsync(bool ask);
        void SearchStarted(MatchWatchStart start);
        void SearchEnded();
        void Paused(bool pausing);
        void Offered(int offer, string title, string body);
        void OfferEnded();
    }

    /// <summary>The device's own notification surface for a match offer.</summary>
    public interface IMatchToast
    {
        Task AskAsync();
        void Post(string title, string body);
        void Remove();
    }

    /// <summary>A watch that hears of a match while the game is in the background.</summary>
    public interface IMatchWatch
    {
        Task AskAsync();
        void Start(MatchWatchStart start);
        void Stop();
        void Background(bool pausing);
        void OfferEnded();
    }

    /// <summary>The device's installer for a downloaded Android package.</summary>
    public interface IApkInstaller
    {
        void Install(string path);
        /// <summary>How the install stands: "installed", "denied", "failed…" or still underway.</summary>
        string Status { get; }
    }

    /// <summary>Where a Mac update is put and how the game is restarted into it.</summary>
    public interface IMacInstaller
    {
        /// <summary>Clears what an earlier update left behind.</summary>
        void Clean();
        /// <summary>Whether the running game is in the Applications folder.</summary>
        bool InApplications { get; }
        /// <summary>The running game's version code.</summary>
        int VersionCode { get; }
        /// <summary>The version code of the game in the Applications folder; null where there is none.</summary>
        int? DestinationVersionCode { get; }
        /// <summary>Whether the running game's own bundle may be replaced without an administrator.</summary>
        bool CanReplace { get; }
        MacPrepared Prepare(string zip, MacRelease release, MacPlacement placement);
        bool Install(MacPrepared update, MacPlacement placement, bool relaunch);
        MacAdministratorInstall InstallAsAdministrator(MacPrepared update, string prompt, bool relaunch);
        /// <summary>Moves the running game into the Applications folder and opens it there.</summary>
        bool Move();
        /// <summary>Opens the game in the Applications folder.</summary>
        bool Open();
    }

    /// <summary>The audio mixer's exposed levels.</summary>
    public interface IMixer
    {
        bool Set(string parameter, float decibels);
    }

    /// <summary>The display the game is shown on.</summary>
    public interface IDisplay
    {
        IReadOnlyList<Resolution> Resolutions { get; }
        Resolution Current { get; }
        void Set(int width, int height, FullScreenMode mode);
    }

    /// <summary>Where a picture of a deck is handed to the device.</summary>
    public interface IImageDestination
    {
        ImageHandoff Save(byte[] png, string suggestedName);
        ImageHandoff Copy(byte[] png);
    }

    /// <summary>The text clipboard deck codes go through.</summary>
    public interface ITextClipboard
    {
        string Read();
        void Write(string text);
    }

    /// <summary>Draws a picture of a deck.</summary>
    public interface IDeckPictureRenderer
    {
        void Render(DeckDocument deck, DeckGuidance guidance, Action<DeckPictureResult> done);
    }
}
