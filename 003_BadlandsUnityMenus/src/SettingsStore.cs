using System;
using System.Collections.Generic;
using System.IO;
using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Universal = UnityEngine.Rendering.Universal;

namespace Badlands.Unity.Menus;

// Where the menus keep what is asked of them: a settings.json in a directory,
// applied through Unity's own machinery. A file that is not a JSON object
// reads as defaults, and the next change overwrites it.
public sealed class SettingsStore
{
    public const string FileName = "settings.json";

    // The mixer parameters the volume controls drive, and the names the
    // sound settings use.
    public const string MatchInterface = "match";
    public const string MusicParameter = "MusicVol";
    public const string SoundEffectsParameter = "SfxVol";
    public const string SoundEffectsGroup = "SFX";
    public const string LightSounds = "light";
    public const string DarkSounds = "dark";

    // The texture mipmap limit group card art quality is applied through. When
    // the Quality settings do not declare it, the quality is stored and not
    // applied.
    public const string CardsMipmapGroup = "Cards";

    // -80 dB: silence, the floor Decibels returns.
    public const float SilenceDecibels = -80f;
    /// <summary>
    /// Its Display is checked non-null in the constructor, so later uses need no null check.
    /// </summary>
    readonly SettingsTargets targets;
    VisualElement? root;
    /// <summary>
    /// Set by the first ApplyTypeScale; until then Apply leaves text scaling alone so nothing is
    /// watched before layout.
    /// </summary>
    bool laidOut;

    readonly TypeScale typeScale = new();

    // What Apply last asked of the display, so an unchanged setting is not
    // asked for again.
    int appliedWidth, appliedHeight;
    /// <summary>
    /// Null until Apply or Displayed runs, so the first Apply always asks the display.
    /// </summary>
    FullScreenMode? appliedMode;

    // The languages the menu words were last drawn in, so they are redrawn
    // only when either changes.
    Badlands.Unity.Presentation.GameLanguage? appliedLanguage, appliedCardLanguage;

    // The plates the high-contrast setting has swapped, so turning it off
    // restores exactly those.
    readonly HashSet<VisualElement> swappedPlates = new();

    // Whether the window is in front; held apart from the mute setting.
    bool focused = true;

    // The UI text scale. Apply sets it from the profile; 1 until then.
    public float TextScale { get; private set; } = 1f;

    // A store over a directory's settings file, for the running platform.
    public SettingsStore(string directory, SettingsTargets targets)
        : this(directory, targets, Application.platform) { }

    // The same, for a given platform.
    public SettingsStore(string directory, SettingsTargets targets, RuntimePlatform platform)
    {
        // Path.Combine with an empty directory would put the file beside the working directory.
        if (string.IsNullOrEmpty(directory)) throw new ArgumentException("a settings store needs a directory", nameof(directory));
        this.targets = targets ?? throw new ArgumentNullException(nameof(targets));
        if (targets.Display == null) throw new ArgumentException("the settings targets name no display", nameof(targets));
        Directory = directory;
        Path = System.IO.Path.Combine(directory, FileName);
        // Read before Load, so it reports whether the file existed, even if it then read as
        // defaults.
        Found = File.Exists(Path);
        Profile = Load(Path, platform);
        // Runs before any Apply, so the first applied card art quality is the reset one.
        ResetCardArtOnce(Profile);
    }

    // A stored card art quality is set back to low once, and the profile
    // remembers that it was.
    static void ResetCardArtOnce(SettingsProfile profile)
    {
        // The marker makes this a one-time step: later choices of quality survive restarts.
        if (profile.Has("cardArtResetToLow")) return;
        if (profile.Has("cardArtQuality"))
            profile.Set("cardArtQuality", "low");
        profile.Set("cardArtResetToLow", true);
    }

    public static SettingsStore AtPersistentDataPath(SettingsTargets targets)
        => new(Application.persistentDataPath, targets);

    // The profile the controls read for what they show and write what they
    // change; the store reads it for everything it applies and persists.
    public SettingsProfile Profile { get; }
    public string Directory { get; }
    public string Path { get; }
    public bool Found { get; }
    public SettingsTargets Targets => targets;

    // The colour vision mode Apply last read from the profile.
    public ColourVision Vision { get; private set; }

    // Whether the profile asks for reduced motion; Apply also sets the root's
    // reduce-motion class from it.
    public bool ReduceMotion { get; private set; }

    public void Attach(VisualElement root)
    {
        this.root = root ?? throw new ArgumentNullException(nameof(root));
    }

    // The stored resolution and display mode are what is live now, so the
    // next Apply does not ask for them again.
    public void Displayed()
    {
        // An invalid stored value falls back to Native here too, matching what ApplyResolution
        // would ask.
        var resolution = ResolutionOf(Profile.Text("resolution"));
        appliedWidth = resolution.width;
        appliedHeight = resolution.height;
        appliedMode = ModeOf(Profile.Text("displayMode"));
    }

    // Writes the profile to the settings file, creating its directory.
    public void Save()
    {
        // CreateDirectory succeeds when the directory already exists, so Save can be called any
        // time.
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(Path, Profile.Write());
    }

    // Every setting the profile holds, acted on.
    public void Apply()
    {
        // Vsync is passed as a count: 1 when the flag is true, 0 when false or unset.
        BackgroundPacing.Foreground((int)Profile.FrameLimit(),
            Profile.Flag("vsync") == true ? 1 : 0,
            Profile.Flag("limitInBackground"), Profile.Platform);
        ApplyCardArt(Profile.Text("cardArtQuality"));
        CardArt.PlaceholderArt = Profile.Flag("placeholderArt") == true;
        ApplyBrightness((float)Profile.Number("brightness"));
        // The stored volume is clamped to 0–1 before it reaches the listener.
        AudioListener.volume = Mathf.Clamp01((float)Profile.Number("masterVolume"));
        ApplyMixer(MusicParameter, Profile.Number("music"));
        ApplyMixer(SoundEffectsParameter, Profile.Number("soundEffects"));
        Badlands.Unity.Presentation.Sounds.Scheme = SchemeOf(Profile.Text("interfaceSounds"));
        // Reapplied here so a change to the mute setting takes effect while unfocused.
        ApplyFocus();
        // Clamped to half and double size; 3 stored becomes 2.
        TextScale = Mathf.Clamp((float)Profile.Number("textSize"), 0.5f, 2f);
        // Before layout the scale is only recorded; the first ApplyTypeScale picks it up.
        if (laidOut) ApplyTypeScale();
        ApplyHighContrast(Profile.Flag("highContrastUi") == true);
        // Set before ApplyDuel, which copies it and TextScale into the duel preferences.
        ReduceMotion = Profile.Flag("reduceMotion") == true;
        root?.EnableInClassList("reduce-motion", ReduceMotion);
        Vision = ResourcePalette.Vision(Profile.Text("colourblindMode"));
        ApplyDuel();
        ApplyMenuWords();
        // Last, so a resize happens only after every other setting is in place.
        ApplyResolution();
    }

    // Focus is relayed from the application's focus event; the mute setting
    // is read when it is applied.
    public void Focus(bool hasFocus)
    {
        focused = hasFocus;
        ApplyFocus();
    }

    // A label's font size before the text scale.
    public float UnscaledSize(TextElement text) => typeScale.Unscaled(text);

    // Scales the root's text, watching it from the first call on.
    public void ApplyTypeScale()
    {
        if (root != null)
        {
            // Watch is set up once; later calls only reapply the scale.
            if (!laidOut) typeScale.Watch(root, () => TextScale);
            typeScale.Apply(root, TextScale);
        }
        // Set even without a root, so later Apply calls scale at once once a root is attached.
        laidOut = true;
    }

    // Volume to decibels: 0 or less is silence, 1 is 0 dB.
    public static float Decibels(double volume)
    {
        if (volume <= 0) return SilenceDecibels;
        // Example: 0.5 gives about -6 dB, 0.001 gives -60 dB; values above 1 clamp to 0 dB.
        return Mathf.Clamp((float)(20 * Math.Log10(volume)), SilenceDecibels, 0f);
    }

    // The display's resolutions with duplicate sizes dropped, ordered by width
    // and then height; the current resolution when the list is empty.
    public IReadOnlyList<Resolution> Resolutions()
    {
        var seen = new HashSet<string>();
        var kept = new List<Resolution>();
        foreach (var resolution in targets.Display.Resolutions)
        {
            // Resolutions of the same size at different refresh rates share a key, and the first
            // one seen is kept.
            var key = resolution.width + "x" + resolution.height;
            if (seen.Add(key)) kept.Add(resolution);
        }
        kept.Sort((a, b) => a.width == b.width ? a.height.CompareTo(b.height) : a.width.CompareTo(b.width));
        // Keeps the list non-empty, which Native relies on when it takes the last entry.
        if (kept.Count == 0) kept.Add(targets.Display.Current);
        return kept;
    }

    // The display's largest resolution: the end of the ordered list.
    public Resolution Native()
    {
        var resolutions = Resolutions();
        // Never empty, so this index is always valid.
        return resolutions[resolutions.Count - 1];
    }

    // One resolution as the settings file writes it: width and height joined
    // with x.
    public static string ResolutionValue(Resolution resolution)
        => resolution.width.ToString(System.Globalization.CultureInfo.InvariantCulture) + 'x'
            + resolution.height.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // The stored resolution, or the largest one whenever the value is not two
    // positive sizes.
    public Resolution ResolutionOf(string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            var parts = value.Split('x');
            // "1920x1080" parses; "1920x", "axb", "0x1080" and "1x2x3" fall through to Native.
            if (parts.Length == 2
                && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var width)
                && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var height)
                && width > 0 && height > 0)
                return new Resolution { width = width, height = height };
        }
        return Native();
    }

    // Fullscreen and windowed by name; anything else is a fullscreen window.
    public static FullScreenMode ModeOf(string value) => value switch
    {
        "fullscreen" => FullScreenMode.ExclusiveFullScreen,
        "windowed" => FullScreenMode.Windowed,
        _ => FullScreenMode.FullScreenWindow,
    };

    // The profile as the settings file left it, or the defaults when there is
    // no file or it cannot be read as one.
    static SettingsProfile Load(string path, RuntimePlatform platform)
    {
        if (!File.Exists(path)) return SettingsProfile.Empty(platform);
        // Parse returns null for text that is not a JSON object; a read failure throws out of the
        // constructor.
        var profile = SettingsProfile.Parse(File.ReadAllText(path), platform);
        if (profile == null)
        {
            Debug.LogWarning(path + " is not a JSON object, so every setting reads as its default; the next change overwrites it");
            return SettingsProfile.Empty(platform);
        }
        return profile;
    }

    // Low drops two mipmap levels from the card art, medium one, anything
    // else none.
    void ApplyCardArt(string quality)
    {
        // The tier is recorded even when the mipmap group is missing and the bias is not applied.
        CardArt.Tier = quality;
        if (!UnityEngine.TextureMipmapLimitGroups.HasGroup(CardsMipmapGroup))
        {
            Debug.LogWarning("the Quality settings have no texture mipmap limit group named "
                + CardsMipmapGroup + "; Badlands ▸ Configure project declares it. "
                + "Card art quality is stored and not applied");
            return;
        }
        int levels;
        switch (quality)
        {
            case "low":
                levels = 2;
                break;
            case "medium":
                levels = 1;
                break;
            default:
                levels = 0;
                break;
        }
        var settings = new UnityEngine.TextureMipmapLimitSettings
        {
            limitBiasMode = UnityEngine.TextureMipmapLimitBiasMode.OverrideGlobalLimit,
            limitBias = levels,
        };
        UnityEngine.QualitySettings.SetTextureMipmapLimitSettings(CardsMipmapGroup, settings);
    }

    // The control's 0–1 meets the volume's post exposure: 0.5 is neutral,
    // and each end is two stops away.
    void ApplyBrightness(float brightness)
    {
        if (targets.Volume == null) return;
        var profile = targets.Volume.profile;
        // Only a missing override is warned about; a missing Volume is silent.
        if (profile == null || !profile.TryGet<Universal.ColorAdjustments>(out var adjustments))
        {
            Debug.LogWarning("the menus' Volume has no ColorAdjustments override, so Brightness is stored and not applied");
            return;
        }
        adjustments.postExposure.Override(Exposure(brightness));
    }

    // Light is light; anything else is dark.
    public static SoundScheme SchemeOf(string value)
        => value == LightSounds ? SoundScheme.Light : SoundScheme.Dark;

    /// <summary>
    /// Example: 0 gives -2 stops, 0.5 gives 0, 1 gives +2; out-of-range input is clamped first.
    /// </summary>
    public static float Exposure(float brightness) => (Mathf.Clamp01(brightness) - 0.5f) * 4f;

    void ApplyMixer(string parameter, double volume)
    {
        // A null mixer is skipped without a warning; only a missing parameter is logged.
        if (targets.Mixer != null && !targets.Mixer.Set(parameter, Decibels(volume)))
            Debug.LogWarning("the menus' mixer exposes no parameter named " + parameter);
    }

    // The listener is paused only while the window is unfocused and the
    // setting asks for it.
    void ApplyFocus()
    {
        AudioListener.pause = Profile.Flag("muteWhenUnfocused") == true && !focused;
    }

    // The preferences the duel reads when it assembles, and the languages.
    void ApplyDuel()
    {
        DuelPreferences.CardTravelScale = DuelPreferences.TravelScale(Profile.Text("cardAnimationSpeed"));
        DuelPreferences.ShowOpponentRope = Profile.Flag("showOpponentTimers") == true;
        DuelPreferences.AutoChooseTheOnlyOption = Profile.Flag("autoChooseOnlyOption") == true;
        DuelPreferences.ConfirmMultipleChoice = Profile.Flag("confirmMultipleChoice") == true;
        DuelPreferences.TextScale = TextScale;
        DuelPreferences.ReduceMotion = ReduceMotion;
        // Notices last between 0 and 5 seconds; 8 stored becomes 5.
        DuelPreferences.NoticeSeconds = Math.Min(5d,
            Math.Max(0, Profile.Number("notificationSeconds")));
        DuelPreferences.Counts = DuelPreferences.Modifier(Profile.Text("showCountsHotkey"));
        DuelPreferences.Options = DuelPreferences.Modifier(Profile.Text("showOptionsHotkey"));
        // An unrecognised interface language becomes the enum's default value, while card text
        // keeps null.
        Narration.Language = Narration.Named(Profile.Text("interfaceLanguage")).GetValueOrDefault();
        Narration.CardTextLanguage = Narration.Named(Profile.Text("cardTextLanguage"));
    }

    // The menu words are redrawn only when either language changed.
    void ApplyMenuWords()
    {
        var language = Narration.Language;
        // Read back from Narration after ApplyDuel set the languages, so this compares what is
        // actually in effect.
        var cardLanguage = Narration.CardLanguage;
        if (appliedLanguage == language && appliedCardLanguage == cardLanguage) return;
        appliedLanguage = language;
        appliedCardLanguage = cardLanguage;
        // Fonts are installed before the words are redrawn, so new text uses the new language's
        // typefaces.
        Typefaces.Install();
        MenuWords.Resay();
    }

    // Each plate under the root is swapped to its high-contrast class and
    // recorded; turning the setting off restores exactly the plates it
    // swapped.
    void ApplyHighContrast(bool on)
    {
        if (root == null) return;
        if (on)
        {
            // ToList copies the results so swapping classes does not disturb the query.
            foreach (var element in root.Query(className: "plate").ToList())
            {
                // The second swap is tried only when the first did not apply.
                if (Swap(element, "plate--panel", "plate--on-art")
                    || Swap(element, "plate--panel-12", "plate--on-art-18"))
                    swappedPlates.Add(element);
            }
        }
        else
        {
            // Only recorded plates are restored, so plates that were already on-art stay as they
            // were.
            foreach (var element in swappedPlates)
            {
                Swap(element, "plate--on-art", "plate--panel");
                Swap(element, "plate--on-art-18", "plate--panel-12");
            }
            swappedPlates.Clear();
        }
    }

    // Moves the element from one class to another; false when it did not
    // have the first.
    static bool Swap(VisualElement element, string from, string to)
    {
        if (!element.ClassListContains(from)) return false;
        element.RemoveFromClassList(from);
        element.AddToClassList(to);
        return true;
    }

    // The display is asked only when the stored resolution or mode differs
    // from what was last asked.
    void ApplyResolution()
    {
        var resolution = ResolutionOf(Profile.Text("resolution"));
        var mode = ModeOf(Profile.Text("displayMode"));
        // Applying an unchanged setting repeatedly never asks the display again.
        if (appliedMode == mode && appliedWidth == resolution.width && appliedHeight == resolution.height) return;
        appliedWidth = resolution.width;
        appliedHeight = resolution.height;
        appliedMode = mode;
        targets.Display.Set(resolution.width, resolution.height, mode);
    }
}
