namespace Badlands.Unity.Menus
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using Badlands.Unity.Presentation;
    using UnityEngine;

    /// <summary>
    /// The player's settings document - and the single source of truth for every default the
    /// settings screens show.
    ///
    /// <para>"Restore default settings" clears every known key from the document, after which
    /// every value reads as its default again.</para>
    ///
    /// <para>The document is deliberately open: <see cref="Keys"/> exposes every key it holds,
    /// so keys without a widget are shown and kept.</para>
    /// </summary>
    public sealed class SettingsProfile
    {
        private readonly JsonObject document;
        /// <summary>
        /// Values are boxed string, bool or double only, matching the three typed readers. A
        /// default of any other type would read as "", false or 0.
        /// </summary>
        private readonly Dictionary<string, object> defaultOf;

        /// <summary>
        /// The document is held, not copied, so every Set and Remove lands in the JsonObject the
        /// caller parsed or created, and Write returns it with those changes.
        /// </summary>
        private SettingsProfile(JsonObject document, RuntimePlatform platform)
        {
            this.document = document;
            Platform = platform;
            Touch = TouchLayout.On(platform);
            // The table is chosen once from the platform given at construction. A profile parsed
            // for a touch client keeps touch defaults even when run on desktop.
            this.defaultOf = Touch ? TouchDefaultOf : DesktopDefaultOf;
        }

        /// <summary>The client this profile was made for - the defaults table and the
        /// frame-limit correction are this client's.</summary>
        public RuntimePlatform Platform { get; }

        /// <summary>True for the touch client - it reads <see cref="TouchDefaults"/>.</summary>
        public bool Touch { get; }

        /// <summary>An empty profile of the running platform.</summary>
        public static SettingsProfile Empty() => Empty(Application.platform);

        /// <summary>An empty profile of a known client - every value reads as its default.</summary>
        public static SettingsProfile Empty(RuntimePlatform platform) =>
            new SettingsProfile(new JsonObject(), platform);

        /// <summary>The profile held by a document - or null when the document is not one.</summary>
        public static SettingsProfile Parse(string json) => Parse(json, Application.platform);

        /// <summary>
        /// A null string throws, but malformed JSON or a top-level value that is not an object (an
        /// array, a number) returns null, so callers must handle null separately from an empty
        /// profile.
        /// </summary>
        public static SettingsProfile Parse(string json, RuntimePlatform platform) {
            if (json == null) throw new ArgumentNullException(nameof(json));
            try {
                // Numbers are stored as doubles. A whole value written by Set(double) still reads
                // back through Number, and Plain trims one such as 1.3 to "1.3".
                var node = JsonNode.Parse(json) as JsonObject;
                return node == null ? null : new SettingsProfile(node, platform);
            }
            catch (JsonException) { return null; }
        }

        /// <summary>The document as indented JSON.</summary>
        public string Write() => document.ToJsonString(Indented);

        /// <summary>Every key the document holds - widget-backed or not.</summary>
        public IEnumerable<string> Keys {
            // Keys are enumerated live from the document, so calling Set or Remove while iterating
            // this sequence modifies the collection mid-enumeration.
            get { foreach (var pair in document) yield return pair.Key; }
        }

        /// <summary>True when the document holds the key at all.</summary>
        public bool Has(string key) => document.ContainsKey(key);

        /// <summary>A text value - or the default when absent or not text; <c>""</c> when
        /// there is no text default either.</summary>
        public string Text(string key) => document[key] is JsonValue node && node.TryGetValue(out string t) ? t : (defaultOf.TryGetValue(key, out var d) ? d as string : null) ?? "";

        /// <summary>A true/false value - or the default when absent or not one.</summary>
        public bool Flag(string key) => document[key] is JsonValue node && node.TryGetValue(out bool b) ? b : defaultOf.TryGetValue(key, out var d) && d is bool f && f;

        /// <summary>A number - or the default when absent or not one.</summary>
        public double Number(string key) => document[key] is JsonValue node && node.TryGetValue(out double n) ? n : defaultOf.TryGetValue(key, out var d) && d is double v ? v : 0d;

        /// <summary>Stores a text value.</summary>
        public void Set(string key, string value) => document[key] = JsonValue.Create(value ?? "");

        /// <summary>Stores a true/false value.</summary>
        public void Set(string key, bool value) => document[key] = JsonValue.Create(value);

        /// <summary>Stores a number.</summary>
        public void Set(string key, double value) => document[key] = JsonValue.Create(value);

        /// <summary>Forgets a key outright - it then reads as its default again.</summary>
        public void Remove(string key) => document.Remove(key);

        /// <summary>Restore default settings: forgets every key of the defaults table, so
        /// every value reads as its default again.</summary>
        public void Restore() {
            // Restore walks Defaults, the running platform's table, not this profile's own table.
            // Both tables hold the same keys, so every known key goes and any key outside the
            // table survives.
            foreach (var pair in Defaults) document.Remove(pair.Key);
        }

        /// <summary>The default for a key this client's defaults table holds.</summary>
        public static object DefaultFor(string key) => DefaultFor(key, Application.platform);
        /// <summary>
        /// This returns null both for an unknown key and for no entry. Neither table holds a null
        /// value, so null always means the key is not in the table.
        /// </summary>
        public static object DefaultFor(string key, RuntimePlatform platform) =>
            (TouchLayout.On(platform) ? TouchDefaultOf : DesktopDefaultOf)
            .TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// <c>frameLimit</c> as the engine sees it: off (-1 or less) is kept on desktop, and on
        /// the touch client it acts as the <see cref="TouchFrameLimit"/> cap.
        /// </summary>
        public double FrameLimit() {
            var limit = Number("frameLimit");
            // On touch, any limit of zero or below reads as the 60 cap. A stored -1 gives 60 and a
            // stored 0 gives 60 too, while on desktop -1 is returned unchanged as "off".
            return Touch && limit <= 0 ? TouchFrameLimit : limit;
        }

        /// <summary>A number as settings.json would show it - "1.3", not "1.3000001".</summary>
        public static string Plain(double number) => number.ToString("0.###", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------
        // Defaults
        // ---------------------------------------------------------------

        /// <summary>The sentinel for 'Resolution: Native'.</summary>
        public const string NativeResolution = "";

        /// <summary>Touch's frame cap when the limit is off.</summary>
        public const double TouchFrameLimit = 60;

        /// <summary>
        /// These two arrays must be initialised before the DefaultOf indexes and Defaults below,
        /// because static field initialisers run in textual order and a later field reading an
        /// earlier null one would fail.
        /// </summary>
        private static readonly KeyValuePair<string, object>[] DesktopDefaults = Rows(touch: false);
        private static readonly KeyValuePair<string, object>[] TouchDefaults = Rows(touch: true);

        /// <summary>
        /// Both tables come from this one list, so touch and desktop always share the same keys in
        /// the same order. Only frameLimit, confirmMultipleChoice and textSize differ by client.
        /// </summary>
        private static KeyValuePair<string, object>[] Rows(bool touch) => new[] {
            // ------------------------------------------------------------- Graphics
            new KeyValuePair<string, object>("resolution", NativeResolution),
            new KeyValuePair<string, object>("displayMode", "borderless"),
            new KeyValuePair<string, object>("frameLimit", touch ? TouchFrameLimit : -1d),
            new KeyValuePair<string, object>("vsync", true),
            new KeyValuePair<string, object>("limitInBackground", true),
            new KeyValuePair<string, object>("cardArtQuality", "low"),
            new KeyValuePair<string, object>("placeholderArt", true),
            new KeyValuePair<string, object>("brightness", 0.5),
            // ------------------------------------------------------------- Audio
            new KeyValuePair<string, object>("masterVolume", 1d),
            new KeyValuePair<string, object>("music", 0.8),
            new KeyValuePair<string, object>("soundEffects", 0.8),
            new KeyValuePair<string, object>("interfaceSounds", "dark"),
            // ------------------------------------------------------------- Game
            new KeyValuePair<string, object>("muteWhenUnfocused", true),
            new KeyValuePair<string, object>("cardAnimationSpeed", "normal"),
            new KeyValuePair<string, object>("showOpponentTimers", true),
            new KeyValuePair<string, object>("autoChooseOnlyOption", true),
            new KeyValuePair<string, object>("confirmMultipleChoice", touch),
            new KeyValuePair<string, object>("notificationSeconds", 5d),
            new KeyValuePair<string, object>("activeDeck", ""),
            new KeyValuePair<string, object>("showCountsHotkey", "alt"),
            new KeyValuePair<string, object>("showOptionsHotkey", "ctrl"),
            new KeyValuePair<string, object>("colourblindMode", "off"),
            new KeyValuePair<string, object>("reduceMotion", false),
            new KeyValuePair<string, object>("textSize", touch ? 1.3 : 1d),
            new KeyValuePair<string, object>("highContrastUi", false),
            new KeyValuePair<string, object>("interfaceLanguage", "en"),
            new KeyValuePair<string, object>("cardTextLanguage", "match"),
            new KeyValuePair<string, object>("webServer", "https://api.cardgame.example"),
            new KeyValuePair<string, object>("gameServer", "localhost:9001"),
        };

        private static readonly Dictionary<string, object> DesktopDefaultOf = Index(DesktopDefaults);
        private static readonly Dictionary<string, object> TouchDefaultOf = Index(TouchDefaults);

        /// <summary>The default table of a client - what a profile consults when its
        /// document holds nothing.</summary>
        public static IReadOnlyList<KeyValuePair<string, object>> DefaultsOn(RuntimePlatform platform) =>
            TouchLayout.On(platform) ? TouchDefaults : DesktopDefaults;

        /// <summary>The running platform's default table.</summary>
        public static readonly IReadOnlyList<KeyValuePair<string, object>> Defaults = DefaultsOn(Application.platform);

        /// <summary>The text size a device with no settings file starts with: 1.3 on
        /// Android and iPhone, 1 elsewhere.</summary>
        public static double DefaultTextSize(RuntimePlatform platform) =>
            platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer ? 1.3 : 1.0;

        /// <summary>
        /// Later rows overwrite earlier ones with the same key, so a repeated key in Rows keeps its
        /// last value rather than throwing.
        /// </summary>
        private static Dictionary<string, object> Index(IEnumerable<KeyValuePair<string, object>> pairs) {
            var index = new Dictionary<string, object>();
            foreach (var pair in pairs) index[pair.Key] = pair.Value;
            return index;
        }

        /// <summary>
        /// Created once and shared, because the options instance is reused for every Write call.
        /// </summary>
        private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true };
    }
}
