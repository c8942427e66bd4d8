using System;
using Badlands.Unity.Presentation;
using UnityEngine;

namespace Badlands.Unity.Player
{
    /// <summary>What the player asks the engine's frame loop to do, stated as the three numbers
    /// the loop reads and nothing else.
    ///
    /// This is a value and not an action, so the decision of when the player is in the
    /// background can be made over and over, and the calls into the engine are the one place
    /// it is acted on.</summary>
    public readonly struct Pace : IEquatable<Pace>
    {
        public Pace(int targetFrameRate, int vSyncCount, int renderFrameInterval)
        {
            TargetFrameRate = targetFrameRate;
            VSyncCount = vSyncCount;
            RenderFrameInterval = renderFrameInterval;
        }

        /// <summary>The frame rate the loop waits between one frame and the next for.</summary>
        public int TargetFrameRate { get; }

        /// <summary>The vertical retrace the loop waits for. `0` is what makes
        /// `targetFrameRate` mean anything at all.</summary>
        public int VSyncCount { get; }

        /// <summary>`1` draws every frame and `10` draws one frame in every ten.</summary>
        public int RenderFrameInterval { get; }

        public bool Equals(Pace other)
        {
            return TargetFrameRate == other.TargetFrameRate &&
                VSyncCount == other.VSyncCount &&
                RenderFrameInterval == other.RenderFrameInterval;
        }

        public override bool Equals(object obj)
        {
            return obj is Pace pace && Equals(pace);
        }

        public override int GetHashCode()
        {
            // Overflow in the multiply wraps instead of throwing; 397 is an odd multiplier that
            // spreads the three fields across the hash.
            unchecked
            {
                int hash = TargetFrameRate;
                hash = (hash * 397) ^ VSyncCount;
                hash = (hash * 397) ^ RenderFrameInterval;
                return hash;
            }
        }

        public override string ToString()
        {
            return TargetFrameRate + " fps, vSync " + VSyncCount + ", every " +
                RenderFrameInterval + " frame(s) drawn";
        }
    }

    /// <summary>Slows the player when it is not on screen, so a game in the background does
    /// not keep rendering at full speed.
    ///
    /// Whether the window is hidden is read from the host through the delegate the host lends
    /// this player, and is taken as not hidden when the host lends nothing.
    ///
    /// The decision is `For`, and writing it into the engine is `Write`, so the two stay
    /// apart.</summary>
    public static class BackgroundPacing
    {
        /// <summary>Ten frames a second while the window is not in the foreground.</summary>
        public const int BackgroundFrameRate = 10;

        /// <summary>One frame in every ten drawn while the window cannot be seen at all.</summary>
        public const int HiddenRenderFrameInterval = 10;

        private static State state;

        /// <summary>The question of whether the window is hidden, or `null` when the host
        /// lends nothing.</summary>
        public static Func<bool> HiddenWindow { get; set; }

        /// <summary>What the window is currently reported to be.</summary>
        public static WindowState Window => state.Window;

        /// <summary>What was last pushed into the engine, or `null` before anything has been
        /// pushed.</summary>
        public static Pace? Applied => state.Pushed ? state.Applied : (Pace?)null;

        /// <summary>What the loop is set to for a given window standing. The foreground, an
        /// unlimited player and a touch platform all keep the asked rate and draw every
        /// frame.</summary>
        public static Pace For(
            int frameRate,
            int vSyncCount,
            bool limit,
            RuntimePlatform platform,
            WindowState window)
        {
            // A limit that is off and a touch platform are treated as the foreground whatever the
            // window reports, so the asked rate and vSync pass through untouched.
            if (window == WindowState.Focused || !limit ||
                TouchLayout.On(platform))
            {
                return new Pace(frameRate, vSyncCount, renderFrameInterval: 1);
            }

            // vSync is forced to 0 here because a nonzero vSync count makes the engine ignore the
            // target frame rate, and the 10 fps cap would do nothing. Unfocused but visible still
            // draws every frame; only Hidden skips, drawing 1 frame in 10 at 10 fps.
            return new Pace(
                BackgroundFrameRate,
                vSyncCount: 0,
                window == WindowState.Hidden ? HiddenRenderFrameInterval : 1);
        }

        /// <summary>Sets what the player is running with, and what is wanted is written at
        /// once rather than waiting for the window to change.</summary>
        public static void Foreground(
            int frameRate,
            int vSyncCount,
            bool limit,
            RuntimePlatform platform)
        {
            // Pushed is set before Write so that later window reports rewrite the pace; until
            // Foreground has run once, Report only records the window and touches nothing in the
            // engine.
            state.Pushed = true;
            state.FrameRate = frameRate;
            state.VSyncCount = vSyncCount;
            state.Limit = limit;
            state.Platform = platform;
            Write();
        }

        /// <summary>Records a report of the window, de-duplicated on the value, and writes the
        /// pace again on a change once anything has been pushed.</summary>
        public static void Report(WindowState window)
        {
            // Reports repeat every time the host polls, so an unchanged value returns early and
            // the engine settings are written only on a real change.
            if (window == state.Window)
            {
                return;
            }

            state.Window = window;
            if (state.Pushed)
            {
                Write();
            }
        }

        /// <summary>Whether the window is hidden. A question that throws is taken as no answer
        /// and is removed for the rest of the session.</summary>
        public static bool ReadHidden()
        {
            // The delegate is copied to a local first, so clearing the property below cannot race
            // with the call that is already under way.
            Func<bool> read = HiddenWindow;
            if (read == null)
            {
                return false;
            }

            try
            {
                return read();
            }
            catch (Exception failure)
            {
                // Clearing the delegate means one failure costs a single warning rather than one
                // per poll. From then on the answer is always false, so a hidden window is paced
                // as merely unfocused.
                HiddenWindow = null;
                Debug.LogWarning(
                    "the window's host could not say whether the window is hidden, so a hidden " +
                    "window runs at the unfocused pace for the rest of this session: " + failure);
                return false;
            }
        }

        /// <summary>Everything this type is currently carrying, so it can be put back with
        /// `Restore`.</summary>
        public static Snapshot Save() => new Snapshot(state, HiddenWindow);

        /// <summary>
        /// State is a struct, so Save copied it by value and Restore puts back exactly the saved
        /// fields, including Pushed and the last Applied pace. Nothing is written to the engine
        /// here.
        /// </summary>
        public static void Restore(Snapshot snapshot)
        {
            state = snapshot.State;
            HiddenWindow = snapshot.HiddenWindow;
        }

        private static void Write()
        {
            Pace pace = For(
                state.FrameRate,
                state.VSyncCount,
                state.Limit,
                state.Platform,
                state.Window);
            // All three engine settings are written together on every call, so the engine always
            // matches a single Pace, and Applied records exactly what was written.
            Application.targetFrameRate = pace.TargetFrameRate;
            QualitySettings.vSyncCount = pace.VSyncCount;
            UnityEngine.Rendering.OnDemandRendering.renderFrameInterval = pace.RenderFrameInterval;
            state.Applied = pace;
        }

        /// <summary>A save of the state and of the hidden-window question.</summary>
        public readonly struct Snapshot
        {
            internal Snapshot(State state, Func<bool> hiddenWindow)
            {
                State = state;
                HiddenWindow = hiddenWindow;
            }

            internal State State { get; }
            internal Func<bool> HiddenWindow { get; }
        }

        internal struct State
        {
            internal bool Pushed;
            internal int FrameRate;
            internal int VSyncCount;
            internal bool Limit;
            internal RuntimePlatform Platform;
            internal WindowState Window;
            internal Pace Applied;
        }
    }
}
