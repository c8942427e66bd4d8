/*
 * Builds and runs the settings sheet. Each entry of a static catalogue becomes a row from a UXML
 * template, with a control chosen by the entry's kind, and every control writes straight into the
 * store's profile, which Commit applies and saves at once. The constructor needs the UXML to name
 * tab-title, tab-note, rows and row-template; it then fills the rows, sets the columns, loads
 * values and opens the Video tab. ShowTab hides every row that is not on the chosen tab, while
 * Refresh and Show load profile values back into the controls after a revert or a restore. A
 * resolution choice applies at once but starts a 15-second revert clock, held in revert and
 * PendingResolution, which Keep, RevertResolution and RestoreDefaults each end. Connection fields
 * are checked by Refusal before they are stored, and the card art row follows a watched
 * downloader's status.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Badlands.ServerClient;
using UnityEngine;
using UnityEngine.UIElements;
using Language = Badlands.Unity.Presentation.GameLanguage;
using Narration = Badlands.Unity.Presentation.Narration;
using Typefaces = Badlands.Unity.Presentation.Typefaces;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The settings sheet. A tab strip over rows built from the setting row template, a title that names the tab
    /// and a note under it, with RESET TO DEFAULTS and APPLY as its actions. Rows take two columns at or above
    /// <see cref="TwoColumnWidth"/> and one below it.
    /// </summary>
    public sealed class SettingsScreen
    {
        /// <summary>How long a newly applied resolution stays before it reverts, unless confirmed.</summary>
        public const long RevertDelayMilliseconds = 15000L;

        /// <summary>The dropdown that lists decks says this instead of showing nothing, until the player has one.</summary>
        public const string NoDecksYet = "NO DECKS YET";

        /// <summary>
        /// The sentence over the Video tab while a resolution is unconfirmed, naming the resolution being put back
        /// rather than the chosen one.
        /// </summary>
        public const string RevertingSentence = "Reverting to {0} × {1} in 15 seconds unless you APPLY.";
        /// <summary>
        /// The resolution row's hint, filled by HintOf with the store's native width and height in
        /// place of the row's empty catalogue hint.
        /// </summary>
        public const string NativeHint = "NATIVE IS {0} × {1}";
        /// <summary>
        /// The note that Refusal returns for a webServer value that is not an absolute http or
        /// https URI; the value is then not stored.
        /// </summary>
        public const string NotAUrl = "NOT AN HTTP OR HTTPS URL — NOT SAVED";

        /// <summary>
        /// The note that Refusal returns for a gameServer value that ServerAddress.Parse does not
        /// accept; the value is then not stored.
        /// </summary>
        public const string NotAnAddress = "NOT A HOST:PORT — NOT SAVED";

        /// <summary>The card art quality row's hint while the chosen set is downloading.</summary>
        public const string ArtDownloading = "DOWNLOADING — {0}%";

        /// <summary>
        /// ArtHint's words for the Ready status of the chosen quality.
        /// </summary>
        public const string ArtReady = "DOWNLOADED AND READY";
        /// <summary>
        /// ArtHint's words for UpdateAvailable; choosing the tier again goes through SetChoice,
        /// which calls Bring again.
        /// </summary>
        public const string ArtUpdate = "UPDATE AVAILABLE — CHOOSE IT AGAIN";
        /// <summary>
        /// ArtHint's words for a failed medium or high set; ShowArt also turns the hint red.
        /// </summary>
        public const string ArtFailed = "DOWNLOAD FAILED — CHOOSE IT AGAIN";

        /// <summary>The low fall-back's failure, shorter because low has no affordance to restate.</summary>
        public const string ArtLowFailed = "DOWNLOAD FAILED — TRIED AGAIN AT NEXT LAUNCH";

        /// <summary>The width at and above which the rows are laid out in two columns.</summary>
        public const float TwoColumnWidth = 1300f;

        /// <summary>The width the Settings screen is laid out for at first.</summary>
        public const float ReferenceWidth = 1344f;

        /// <summary>The largest text size on the touch build.</summary>
        public const double TouchTextSizeMaximum = 1.6;

        /// <summary>The note over the Video tab on the touch build.</summary>
        public const string TouchVideoNote = "Changes apply immediately.";

        /// <summary>
        /// The catalogue key of the Action row, whose button calls ShowGuidesAgain.
        /// </summary>
        public const string GuidesAgainRow = "showGuidesAgain";

        /// <summary>
        /// The words on that row's button, passed to the Action spec as its Says.
        /// </summary>
        public const string GuidesAgainWord = "SHOW AGAIN";

        /// <summary>
        /// Holds the profile that every control reads and writes; Commit applies it and then saves
        /// it.
        /// </summary>
        private readonly SettingsStore store;
        /// <summary>
        /// Supplies the activeDeck dropdown's options and takes its choice directly; that row never
        /// goes through the profile.
        /// </summary>
        private readonly DeckStore decks;
        /// <summary>
        /// The element named "settings", or the root when the UXML has none. Its scheduler runs the
        /// revert clock, and built rows open their dropdown lists in it.
        /// </summary>
        private readonly VisualElement overlay;
        /// <summary>
        /// The container every built row and the connection heading are added to, in catalogue
        /// order.
        /// </summary>
        private readonly VisualElement rowsContainer;
        /// <summary>
        /// The row template's source, kept so that each row can be instantiated from it after the
        /// template instance leaves the tree.
        /// </summary>
        private readonly VisualTreeAsset rowAsset;
        /// <summary>
        /// The tab strip. Its values are SettingsTab names, which the constructor's Changed handler
        /// parses back into the enum.
        /// </summary>
        private readonly SettingChoice tabs;
        /// <summary>
        /// Shown only while the Gameplay tab is showing, because the webServer and gameServer rows
        /// it heads are on that tab.
        /// </summary>
        private readonly VisualElement connectionHeading;
        /// <summary>
        /// The pending revert, or null when no resolution is waiting. Each new choice pauses the
        /// old item before scheduling another, so only one clock runs.
        /// </summary>
        private IVisualElementScheduledItem revert;
        /// <summary>
        /// The watched downloader, or null. With none, ArtHint treats every tier as Current and
        /// shows the plain hint.
        /// </summary>
        private CardArtDownloader art;

        /// <summary>
        /// The greyed treatment, applied to the rows a duel has no use for.
        /// </summary>
        public const string GreyedClass = "settings--greyed";

        /// <summary>
        /// The sheet's own rows, in catalogue order, leaving out desktop-only rows on the touch
        /// build. Rows made by Lend are never added here, so Refresh, ShowTab, Columns and
        /// InTheDuel do not reach them.
        /// </summary>
        private readonly List<SettingRow> rows = new List<SettingRow>();
        /// <summary>
        /// Indexes the same rows by catalogue key, for Row, ShowArt and SetConnection.
        /// </summary>
        private readonly Dictionary<string, SettingRow> byKey = new Dictionary<string, SettingRow>();
        /// <summary>
        /// Refusal notes keyed by connection row key. An entry stays until that row accepts a value
        /// or RestoreDefaults clears them all.
        /// </summary>
        private readonly Dictionary<string, string> problems = new Dictionary<string, string>();

        /// <summary>
        /// The order matters: Touch must be known before the tab options and rows are built, and
        /// Bar must create Apply before it is added beside the note.
        /// </summary>
        public SettingsScreen(
            VisualElement root,
            PlaceholderRegistry placeholders,
            SettingsStore store,
            DeckStore decks,
            Func<bool> back)
        {
            // root and placeholders are only used here, so they are checked without being kept in
            // fields.
            if (root == null) { throw new ArgumentNullException(nameof(root)); }
            if (placeholders == null) { throw new ArgumentNullException(nameof(placeholders)); }
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.decks = decks ?? throw new ArgumentNullException(nameof(decks));

            // Read before the rows are built, which depend on it.
            Touch = store.Profile.Touch;

            // The shared top bar is built first, so that Bar can then hide its divider, subject
            // and status elements.
            Chrome = new TopBarScreen(root, "SETTINGS", back);

            // Hides the shared top bar's divider, subject and status and builds the action buttons.
            Bar(root);

            // Falls back to the root when there is no "settings" element, so overlay is never null
            // for the scheduler or the lists.
            overlay = root.Q("settings") ?? root;
            Title = root.Q<Label>("tab-title");
            Note = root.Q<Label>("tab-note");
            rowsContainer = root.Q("rows");
            var template = root.Q<TemplateContainer>("row-template");
            // Any one of these four elements missing makes the sheet unusable, so construction
            // fails here before any row is built.
            if (Title == null || Note == null || rowsContainer == null || template == null)
            {
                throw new InvalidOperationException(
                    "screens/Settings.uxml names tab-title, tab-note, rows and a row-template instance, " +
                    "and one of them is missing");
            }
            // APPLY sits beside the tab note.
            Note.parent.Add(Apply);

            // The template's source is taken before the template instance is removed, so that the
            // template itself never shows as a stray row.
            rowAsset = template.templateSource;
            template.RemoveFromHierarchy();
            // Spreads the rows out, so that at 49% width two rows share a line with the spare
            // space between them.
            rowsContainer.style.justifyContent = Justify.SpaceBetween;

            // TabOptions leaves the Controls tab out on the touch build, because every row on that
            // tab is desktop-only.
            tabs = new SettingChoice(TabOptions(Touch)) { name = "tab-strip" };
            // The strip's values come from tab.ToString(), so Enum.Parse always gets a name it can
            // map back to the enum.
            tabs.Changed += value => ShowTab((SettingsTab)Enum.Parse(typeof(SettingsTab), value));
            root.Q("tabs").Add(tabs);

            // The "CONNECTION" group rule of <see cref="Catalogue"/>, shown only on the tab it heads and added
            // just before its first member so the declared order stands.
            connectionHeading = Heading("connection", "CONNECTION");

            // Rows are built in catalogue order. That order is also the order of display, because
            // every row is appended to rowsContainer.
            foreach (var spec in Catalogue)
            {
                // A setting this platform has no use for is not built at all.
                if (Touch && spec.DesktopOnly) { continue; }
                // webServer is not desktop-only, so the heading is added on both builds, just
                // before the first connection row.
                if (spec.Key == "webServer") { rowsContainer.Add(connectionHeading); }
                Build(spec, placeholders);
            }

            // The column count follows the width the layout gives the root.
            root.RegisterCallback<UnityEngine.UIElements.GeometryChangedEvent>(
                e => Columns(e.newRect.width));
            // Lays out for 1344, which is at least 1300, so the sheet starts in two columns until
            // the first geometry event reports the real width.
            Columns(ReferenceWidth);

            // Loads every control from the profile before the first tab is shown.
            Refresh();
            ShowTab(SettingsTab.Video);
        }

        /// <summary>
        /// The top bar screen built over the same root, whose back callback is the one passed to
        /// the constructor.
        /// </summary>
        public TopBarScreen Chrome { get; }

        /// <summary>Whether this is the touch build's sheet, which leaves the desktop-only rows out.</summary>
        public bool Touch { get; }

        /// <summary>
        /// Whether a row stays live while a duel is playing: its Live flag in <see cref="Catalogue"/>, or, on the
        /// touch build, its LiveOnTouch flag.
        /// </summary>
        public static bool LiveInADuel(string key, bool touch)
        {
            // A linear search of the catalogue, and false for any key not in it. For example,
            // frameLimit is Live and so true on both builds, while textSize is only LiveOnTouch
            // and so true only when touch is passed.
            foreach (var spec in Catalogue)
            {
                if (spec.Key == key) { return spec.Live || (touch && spec.LiveOnTouch); }
            }
            return false;
        }

        /// <summary>
        /// Whether <see cref="InTheDuel"/> has greyed the rows a duel has no use for. Toggled rather than rebuilt,
        /// so the rows are the same controls afterwards.
        /// </summary>
        public bool InADuel { get; private set; }

        /// <summary>
        /// One-way within this class: InADuel is set and rows are disabled, and no method here
        /// re-enables them or clears the flag.
        /// </summary>
        public void InTheDuel()
        {
            InADuel = true;
            foreach (var spec in rows)
            {
                // Text rows (the credits) are left alone because they hold labels, not controls.
                // Every other row that is not live, including the connection fields and the guides
                // button, is disabled and greyed.
                if (spec.Kind != SettingKind.Text && !LiveInADuel(spec.Key, Touch))
                {
                    spec.Element.SetEnabled(false);
                    spec.Element.AddToClassList(GreyedClass);
                }
            }
            // RESET TO DEFAULTS is greyed too, because restoring would also change the rows that
            // are locked during the duel.
            this.Reset.SetEnabled(false);
            this.Reset.AddToClassList(GreyedClass);
        }

        /// <summary>The glass RESET TO DEFAULTS button; built in code.</summary>
        public Button Reset { get; private set; }

        /// <summary>The gold APPLY button, shown on the Video tab while a resolution is unconfirmed.</summary>
        public Button Apply { get; private set; }

        /// <summary>
        /// Both are found in the UXML by name; the constructor throws when either is missing, so
        /// they are never null afterwards.
        /// </summary>
        public Label Title { get; }
        public Label Note { get; }

        /// <summary>The tab strip, a choice row.</summary>
        public SettingChoice Tabs => tabs;

        /// <summary>
        /// The tab last passed to ShowTab. ChooseResolution, Keep, RevertResolution and
        /// RestoreDefaults reshow it to update the note and APPLY.
        /// </summary>
        public SettingsTab Showing { get; private set; }

        /// <summary>Whether the two-column layout is in effect.</summary>
        public bool TwoColumns { get; private set; }

        /// <summary>The resolution that reverts if unconfirmed, or <c>null</c> with nothing pending.</summary>
        public string PendingResolution { get; private set; }

        /// <summary>
        /// The same live list the sheet iterates, exposed as read-only.
        /// </summary>
        public IReadOnlyList<SettingRow> Rows => this.rows;

        /// <summary>One tab's rows, in the order the sheet shows them.</summary>
        public IReadOnlyList<SettingRow> RowsOn(SettingsTab tab)
        {
            // Builds a new list on each call, by filtering rows on their Tab, so catalogue order
            // is kept.
            var match = new List<SettingRow>();
            foreach (var row in this.rows)
            {
                if (row.Tab == tab) { match.Add(row); }
            }
            return match;
        }

        /// <summary>
        /// Throws for any key that was not built, including desktop-only keys on the touch build
        /// and rows made only by Lend.
        /// </summary>
        public SettingRow Row(string key)
        {
            if (!byKey.TryGetValue(key, out var row))
            {
                throw new ArgumentException($"no settings row is keyed {key}", nameof(key));
            }
            return row;
        }

        /// <summary>
        /// Closes an open dropdown list, so that Esc closes a dropdown rather than backing out of the sheet.
        /// False with nothing open, which is the caller's cue to back out.
        /// </summary>
        public bool CloseList()
        {
            // Closes only the first open dropdown found. One Esc press then handles one list.
            foreach (var spec in this.rows)
            {
                if (spec.Control is SettingDropdown dropdown && dropdown.IsOpen)
                {
                    dropdown.Close();
                    return true;
                }
            }
            return false;
        }

        /// <summary>A connection row's problem note, or <c>null</c> while its value is accepted.</summary>
        public string Problem(string key) => problems.TryGetValue(key, out var note) ? note : null;

        /// <summary>
        /// Shows exactly one tab: title, note, APPLY, every row and the connection heading are all
        /// set from tab and PendingResolution in one pass.
        /// </summary>
        public void ShowTab(SettingsTab tab)
        {
            Showing = tab;
            tabs.Set(tab.ToString());
            MenuWords.Put(Title, Titles[tab]);
            // While a resolution is pending, the Video note is replaced by the revert sentence. An
            // empty note, such as Credits', is put as an empty string rather than passed to
            // MenuWords.Say.
            MenuWords.Put(Note, () => PendingResolution != null && tab == SettingsTab.Video
                ? RevertNote()
                : NoteOf(tab).Length == 0 ? string.Empty : MenuWords.Say(NoteOf(tab)));
            // Reads back the text just put, so an empty note hides its label instead of leaving a
            // blank line.
            this.Note.style.display = this.Note.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            // APPLY shows only on the Video tab and only while a resolution is pending. Switching
            // tabs hides it without confirming or cancelling the clock.
            this.Apply.style.display = PendingResolution != null && tab == SettingsTab.Video
                ? DisplayStyle.Flex
                : DisplayStyle.None;
            foreach (var spec in rows)
            {
                spec.Element.style.display = spec.Tab == tab ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // The heading is a separate element outside rows, so it needs its own display switch.
            connectionHeading.style.display = tab == SettingsTab.Gameplay ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>One or two columns, by the width the sheet has been laid out at.</summary>
        public void Columns(float width)
        {
            // NaN, which a layout can report before it has a size, counts as narrow. For example,
            // 1299 gives one column at 100%, and 1300 gives two at 49% each.
            this.TwoColumns = !float.IsNaN(width) && width >= TwoColumnWidth;
            foreach (var spec in rows)
            {
                spec.Element.style.width = Length.Percent(this.TwoColumns ? 49f : 100f);
            }
        }

        // ------------------------------------------------------------ change

        /// <summary>Sets a flag and saves it.</summary>
        public void SetFlag(string key, bool value)
        {
            // Writes the flag into the profile and then commits, so the change takes effect and is
            // saved at once.
            store.Profile.Set(key, value);
            Commit();
        }

        /// <summary>
        /// Used by sliders and by the frameLimit dropdown, whose text value is parsed to a double
        /// first.
        /// </summary>
        public void SetNumber(string key, double value)
        {
            store.Profile.Set(key, value);
            Commit();
        }

        /// <summary>
        /// Commit runs before any download begins, so the profile already names the new tier when
        /// the downloader reports back.
        /// </summary>
        public void SetChoice(string key, string value)
        {
            store.Profile.Set(key, value);
            Commit();

            // Choosing the medium or high art set is the moment its download starts.
            if (key == "cardArtQuality" && art != null && (value == "medium" || value == "high"))
            {
                // ShowArt follows Bring at once, so the hint can show the new status without
                // waiting for a Changed event.
                art.Bring(value);
                ShowArt();
            }
        }

        /// <summary>Hooks a downloader in, so the card art quality row shows the state of its set.</summary>
        public void Watch(CardArtDownloader downloader)
        {
            // The old downloader is unhooked first, so it can no longer repaint this sheet.
            // Passing null detaches the sheet and returns the hint to the plain one.
            if (art != null) { art.Changed -= ShowArt; }
            art = downloader;
            if (art != null) { art.Changed += ShowArt; }
            ShowArt();
        }

        /// <summary>The watched downloader, or null with none.</summary>
        public CardArtDownloader Art => art;

        /// <summary>
        /// The quality row's hint: percent while a set downloads, "DOWNLOADED AND READY" once it is there,
        /// UPDATE AVAILABLE once the files on disk are not the current ones, and a failure note in red.
        /// </summary>
        private void ShowArt()
        {
            // Returns quietly when the card art row was not built, for example before the
            // constructor has added it.
            if (!byKey.TryGetValue("cardArtQuality", out var row)) { return; }

            var quality = store.Profile.Text("cardArtQuality");
            // The hint text is built through HintOf, which sends cardArtQuality through ArtHint.
            MenuWords.Put(row.Hint, () => HintOf("cardArtQuality"));
            // The status is read for the quality now in the profile, not for the tier being
            // downloaded.
            var failed = art != null && art.StatusOf(quality) == CardArtTierStatus.Failed;
            // Only a failure colours the hint. StyleKeyword.Null drops the inline colour so that
            // the stylesheet's colour applies again.
            row.Hint.style.color = failed ? new StyleColor(new Color(0.91f, 0.47f, 0.42f)) : new StyleColor(StyleKeyword.Null);
            row.Hint.style.display = row.Hint.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Chooses the hint for the current tier's status; Current, and any status not listed,
        /// keeps the catalogue hint passed in.
        /// </summary>
        private string ArtHint(string fallback)
        {
            var quality = store.Profile.Text("cardArtQuality");
            var status = art == null ? CardArtTierStatus.Current : art.StatusOf(quality);
            switch (status)
            {
                case CardArtTierStatus.Downloading:
                    // The downloader's share, treated as a fraction, is scaled by 100 and rounded.
                    // For example, 0.423 gives 42, shown as "DOWNLOADING — 42%".
                    var percent = Mathf.RoundToInt(CardArtDownloader.Share(art) * 100f);
                    return MenuWords.Format(ArtDownloading, percent);
                case CardArtTierStatus.Ready:
                    return MenuWords.Say(ArtReady);
                case CardArtTierStatus.UpdateAvailable:
                    return MenuWords.Say(ArtUpdate);
                case CardArtTierStatus.Failed:
                    // Low gets the shorter failure words, because choosing low again does not
                    // start a download.
                    return MenuWords.Say(quality == "low" ? ArtLowFailed : ArtFailed);
                default:
                    return fallback;
            }
        }

        /// <summary>
        /// The chosen resolution, applied immediately and put back on the 15-second clock unless confirmed.
        /// Remembers the resolution from before only at the first choice, so choosing twice reverts the one from
        /// before both, not the intermediate one.
        /// </summary>
        public void ChooseResolution(string value)
        {
            // Only the first choice records the old value. From 1920×1080, choosing 2560×1440 and
            // then 1280×720 leaves 1920×1080 pending, and that is what the clock restores.
            if (PendingResolution == null) { PendingResolution = store.Profile.Text("resolution"); }
            store.Profile.Set("resolution", value);
            Commit();
            // Any earlier clock is paused before the new one is scheduled, so each choice restarts
            // a full 15 seconds.
            revert?.Pause();
            // The revert runs on the overlay's scheduler, so it fires on the UI thread.
            revert = overlay.schedule.Execute(RevertResolution).StartingIn(RevertDelayMilliseconds);
            // Reshows the current tab, so the revert sentence and APPLY appear.
            ShowTab(Showing);
        }

        /// <summary>
        /// The new resolution was already applied and saved in ChooseResolution. Keeping it only
        /// stops the clock, forgets the old value and saves again.
        /// </summary>
        public void Keep()
        {
            revert?.Pause();
            revert = null;
            PendingResolution = null;
            store.Save();
            ShowTab(Showing);
        }

        /// <summary>
        /// Called by the scheduled clock or directly. The clock is cleared first, so calling this
        /// with nothing pending does nothing further.
        /// </summary>
        public void RevertResolution()
        {
            revert?.Pause();
            revert = null;
            if (PendingResolution == null) { return; }
            store.Profile.Set("resolution", PendingResolution);
            PendingResolution = null;
            // Commit puts the old resolution back on the display and saves it. Refresh then moves
            // the dropdown back to match.
            Commit();
            Refresh();
            ShowTab(Showing);
        }

        /// <summary>A connection row: refuses a malformed value with a note, accepts anything else.</summary>
        public bool SetConnection(string key, string text)
        {
            // Refusal runs before Row, so a key that is not a connection row throws from Refusal.
            // An unbuilt connection key throws from Row.
            var problem = Refusal(key, text);
            var row = Row(key);
            if (problem != null)
            {
                // A refused value is never stored. The profile keeps its last accepted value while
                // the hint shows the note in red.
                problems[key] = problem;
                MenuWords.Put(row.Hint, () => problem);
                row.Hint.style.color = new Color(0.91f, 0.47f, 0.42f);
                return false;
            }
            problems.Remove(key);
            // Acceptance puts the row's plain hint back and clears the red, which Show would also
            // do on the next Refresh.
            MenuWords.Put(row.Hint, () => HintOf(key));
            row.Hint.style.color = new StyleColor(StyleKeyword.Null);
            // The stored value is trimmed, the same way Refusal trimmed it for checking.
            store.Profile.Set(key, text.Trim());
            Commit();
            return true;
        }

        /// <summary>Restores factory values and puts every control back to them.</summary>
        public void RestoreDefaults()
        {
            // A pending clock is dropped without reverting, because the restored profile supplies
            // its own resolution.
            revert?.Pause();
            revert = null;
            PendingResolution = null;
            // Problems are cleared and Refresh resets every hint, so no refusal note outlives the
            // restore.
            problems.Clear();
            store.Profile.Restore();
            Commit();
            Refresh();
            ShowTab(Showing);
        }

        /// <summary>Makes every screen's guide show again the next time that screen opens.</summary>
        public void ShowGuidesAgain()
        {
            // Saves without Apply, because forgetting guides changes nothing on screen.
            ScreenGuides.Forget(store.Profile);
            store.Save();
        }

        /// <summary>Sets every row's control from the profile and refreshes the card art hint.</summary>
        public void Refresh()
        {
            // Show sets each row's hint, which would overwrite the card art status. ShowArt
            // therefore runs after all rows are shown.
            foreach (var row in rows) { Show(row); }
            ShowArt();
        }

        /// <summary>Sets one row's control from the profile.</summary>
        public void Show(SettingRow row)
        {
            // Credits and the guides button have no profile value to show.
            if (row.Kind == SettingKind.Text || row.Kind == SettingKind.Action) { return; }
            var profile = store.Profile;
            var key = row.Key;

            // Resets the hint to its plain text and colour, which also clears a connection row's
            // red refusal note.
            MenuWords.Put(row.Hint, () => HintOf(key));
            row.Hint.style.color = new StyleColor(StyleKeyword.Null);
            row.Hint.style.display = row.Hint.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            // Dispatches on the control's runtime type, which Control chose from the spec's kind.
            switch (row.Control)
            {
                case SettingToggle toggle:
                    toggle.Set(profile.Flag(row.Key));
                    break;
                case SettingChoice choice:
                    choice.Set(profile.Text(row.Key));
                    break;
                case SettingSlider slider:
                    slider.Set(profile.Number(row.Key));
                    break;
                case SettingField field:
                    field.Set(profile.Text(row.Key));
                    break;
                case SettingDropdown dropdown:
                    ShowDropdown(row, dropdown, profile);
                    break;
            }
        }

        /// <summary>Builds one more row for a setting, shown from the profile.</summary>
        /// <param name="key">The row's key in <see cref="SettingsScreen.Catalogue"/>.</param>
        /// <param name="lists">The element the row's dropdown lists open in.</param>
        /// <returns>The built row.</returns>
        public SettingRow Lend(string key, VisualElement lists)
        {
            // The row is built like the sheet's own but is not added to rows or byKey and is not
            // registered as a placeholder, so the caller owns it.
            if (lists == null) { throw new ArgumentNullException(nameof(lists)); }
            foreach (var spec in Catalogue)
            {
                // On the touch build, a desktop-only key is treated as absent and falls through to
                // the throw.
                if (spec.Key == key && !(Touch && spec.DesktopOnly))
                {
                    // A null bounds is passed, so this row's dropdown lists are not limited to the
                    // touch build's content element.
                    var row = Row(spec, lists, null);
                    Show(row);
                    return row;
                }
            }
            throw new ArgumentException($"no settings row on this platform is keyed {key}", nameof(key));
        }

        private void ShowDropdown(SettingRow row, SettingDropdown dropdown, SettingsProfile profile)
        {
            // Options are rebuilt from the store on each show. The stored text goes through
            // ResolutionOf and then ResolutionValue, so it matches an option value's format.
            if (row.Key == "resolution")
            {
                dropdown.Options(ResolutionOptions());
                dropdown.Set(SettingsStore.ResolutionValue(store.ResolutionOf(profile.Text("resolution"))));
                // Returns before the empty-value fallback, which the resolution row, having no
                // Says, would not use anyway.
                return;
            }
            if (row.Key == "activeDeck")
            {
                dropdown.Options(DeckOptions());
                // The chosen deck comes from the deck store, not from the profile.
                dropdown.Set(decks.ActiveDeck);
            }
            else if (row.Key == "frameLimit")
            {
                // On touch, the catalogue list is replaced with TouchFrameLimits, while desktop
                // keeps the fixed list. The value comes from profile.FrameLimit through
                // SettingsProfile.Plain.
                if (Touch) { dropdown.Options(TouchFrameLimits()); }
                dropdown.Set(SettingsProfile.Plain(profile.FrameLimit()));
            }
            else
            {
                dropdown.Set(profile.Text(row.Key));
            }
            // When no option matches, for example while there are no decks, the dropdown says the
            // row's Says ("NO DECKS YET" for activeDeck) or an empty string.
            if (dropdown.Chosen.text.Length == 0) { dropdown.Say(Says(row.Key)); }
        }

        // ------------------------------------------------------------ helpers

        void Commit()
        {
            // Apply runs before Save, so what is saved is what was just applied.
            store.Apply();
            store.Save();
        }

        string RevertNote()
        {
            // Names the resolution that will be put back, not the one on screen.
            var size = store.ResolutionOf(PendingResolution);
            return MenuWords.Format(RevertingSentence, size.width, size.height);
        }

        string HintOf(string key)
        {
            // The resolution row's hint always names the native size, in place of its empty
            // catalogue hint.
            if (key == "resolution")
            {
                var native = store.Native();
                return MenuWords.Format(NativeHint, native.width, native.height);
            }
            foreach (var spec in Catalogue)
            {
                if (spec.Key == key)
                {
                    var said = spec.HintOn(Touch);
                    var plain = said.Length == 0 ? string.Empty : MenuWords.Say(said);
                    // An empty hint stays empty rather than going through MenuWords.Say, and the
                    // card art row may replace it with the download status.
                    return key == "cardArtQuality" ? ArtHint(plain) : plain;
                }
            }
            return "";
        }

        /// <summary>
        /// The touch Video note leaves out the revert sentence, because the touch build has no
        /// resolution row.
        /// </summary>
        string NoteOf(SettingsTab tab) => Touch && tab == SettingsTab.Video ? TouchVideoNote : Notes[tab];

        /// <summary>
        /// Offers 30 and 60, plus the display's own rate when it is above 60. For example, 119.88
        /// Hz rounds to 120 and adds "120"; 60 Hz or NaN adds nothing.
        /// </summary>
        IEnumerable<SettingOption> TouchFrameLimits()
        {
            yield return Named("30", "30");
            yield return Named("60", "60");
            var device = store.Targets.Display.Current.refreshRateRatio.value;
            var native = double.IsNaN(device) ? 0 : (int)Math.Round(device);
            if (native > 60d)
            {
                // Formatted with the invariant culture, so the value parses back through the
                // invariant double.Parse in the frameLimit handler.
                var value = native.ToString(CultureInfo.InvariantCulture);
                yield return Named(value, value);
            }
        }

        /// <summary>
        /// Returns an empty string instead of null, both for a spec with no Says and for an unknown
        /// key.
        /// </summary>
        static string Says(string key)
        {
            foreach (var spec in Catalogue)
            {
                if (spec.Key == key) { return spec.Says ?? ""; }
            }
            return "";
        }

        /// <summary>
        /// Each option's value is the deck's Id, which the activeDeck handler stores; the label is
        /// the name in upper case.
        /// </summary>
        IEnumerable<SettingOption> DeckOptions()
        {
            foreach (var deck in decks.All())
            {
                yield return Named(deck.Id, deck.Name.ToUpperInvariant());
            }
        }

        IEnumerable<SettingOption> ResolutionOptions()
        {
            foreach (var resolution in store.Resolutions())
            {
                // The value uses the store's ResolutionValue format, so ShowDropdown's normalised
                // profile value can match it.
                yield return Named(SettingsStore.ResolutionValue(resolution), resolution.width + " × " + resolution.height);
            }
        }

        /// <summary>
        /// Follows the enum's declared order, so the strip's order changes with the enum.
        /// </summary>
        static IEnumerable<SettingOption> TabOptions(bool touch)
        {
            foreach (SettingsTab tab in Enum.GetValues(typeof(SettingsTab)))
            {
                if (touch && tab == SettingsTab.Controls) { continue; }
                yield return Option(tab.ToString(), tab.ToString().ToUpperInvariant());
            }
        }

        /// <summary>
        /// Returns the refusal note, or null for an accepted value. Null text counts as empty, and
        /// surrounding spaces are ignored.
        /// </summary>
        static string Refusal(string key, string text)
        {
            var value = (text ?? "").Trim();
            if (key == "webServer")
            {
                // Needs an absolute URI with an http or https scheme. An empty string, a relative
                // path or an ftp URI is refused.
                return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    ? null : MenuWords.Say(SettingsScreen.NotAUrl);
            }
            if (key == "gameServer")
            {
                return ServerAddress.Parse(value) != null ? null : MenuWords.Say(SettingsScreen.NotAnAddress);
            }
            // Only webServer and gameServer are checked. Any other key is a caller error.
            throw new ArgumentException($"{key} is not a Connection row", nameof(key));
        }

        /// <summary>
        /// Builds both action buttons. Reset goes into the "actions" element, while Apply is left
        /// for the constructor to place beside the note.
        /// </summary>
        void Bar(VisualElement root)
        {
            foreach (var name in new[] { "divider", "subject", "status" })
            {
                var element = root.Q(name);
                // Each of the three elements is hidden only if the top bar has it.
                if (element != null) { element.style.display = DisplayStyle.None; }
            }
            var actions = root.Q("actions");
            Reset = ActionButton("reset", "RESET TO DEFAULTS", "btn--glass", "plate--glass");
            Reset.clicked += RestoreDefaults;
            actions.Add(Reset);

            Apply = ActionButton("apply", "APPLY", "btn--primary", "plate--primary");
            Apply.style.marginLeft = 14f;
            Apply.style.alignSelf = Align.Center;
            // APPLY starts hidden; ShowTab shows it only while a resolution is pending on the
            // Video tab.
            Apply.style.display = DisplayStyle.None;
            Apply.clicked += Keep;
        }

        /// <summary>
        /// Builds a fixed 34-high button, whose plate is added before the label so that the label
        /// is drawn above it.
        /// </summary>
        static Button ActionButton(string name, string words, string kind, string plateKind)
        {
            var button = new Button { name = name };
            button.AddToClassList("btn");
            button.AddToClassList(kind);
            button.style.height = 34;
            button.style.paddingLeft = 16;
            button.style.paddingRight = 16;

            var plate = new VisualElement();
            plate.AddToClassList("plate");
            plate.AddToClassList(plateKind);

            var label = new Label();
            MenuWords.Put(label, words);
            label.AddToClassList("btn__label");
            label.AddToClassList("t-display");
            label.style.fontSize = 11;

            button.Add(plate);
            button.Add(label);
            return button;
        }

        /// <summary>
        /// A gold full-width label, so it always takes a line of its own in the row flow.
        /// </summary>
        static VisualElement Heading(string name, string words)
        {
            var label = new Label { name = name };
            MenuWords.Put(label, words);
            label.AddToClassList("t-display");
            label.AddToClassList("t-label");
            label.AddToClassList("t-gold");
            label.style.width = Length.Percent(100);
            label.style.marginTop = 14;
            label.style.marginBottom = 4;
            return label;
        }

        /// <summary>
        /// On touch, dropdown lists are bounded by the overlay's "content" element, and on desktop
        /// by nothing. Lists open in the overlay either way.
        /// </summary>
        void Build(SettingsScreen.Spec spec, PlaceholderRegistry placeholders)
        {
            var row = Row(spec, overlay, Touch ? overlay.Q("content") : null);
            rowsContainer.Add(row.Element);
            rows.Add(row);
            // Catalogue keys are distinct, so each key maps to exactly one built row.
            byKey[spec.Key] = row;
            if (spec.Placeholder) { placeholders.Register(MenuScreen.Settings, spec.Key, row.Control); }
        }

        /// <summary>
        /// Builds a row that is not yet attached: instantiates the template, names it after the
        /// key, and fills in the label, hint and control.
        /// </summary>
        SettingRow Row(SettingsScreen.Spec spec, VisualElement lists, VisualElement bounds)
        {
            var instance = rowAsset.Instantiate();
            instance.name = spec.Key;
            instance.style.marginBottom = 8;
            var row = new SettingRow(spec.Key, spec.Tab, spec.Kind, instance, spec.Placeholder);
            MenuWords.Put(row.Label, spec.Label);
            var hint = spec.HintOn(Touch);
            // The hint is fixed at build time. Show later replaces it with HintOf, which can add
            // the native size or the card art status.
            MenuWords.Put(row.Hint, () => hint.Length == 0 ? string.Empty : MenuWords.Say(hint));
            row.Hint.style.display = hint.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;

            row.Control = Control(spec, row, lists, bounds);
            // The control is named after its key, so it can be queried as "control-" plus the key.
            row.Control.name = "control-" + spec.Key;
            row.Slot.Add(row.Control);
            return row;
        }

        /// <summary>
        /// Chooses the control by spec kind and wires its change handler to the matching setter.
        /// </summary>
        VisualElement Control(SettingsScreen.Spec spec, SettingRow row, VisualElement lists, VisualElement bounds)
        {
            var key = spec.Key;
            switch (spec.Kind)
            {
                case SettingKind.Toggle:
                    var toggle = new SettingToggle();
                    toggle.Changed += on => SetFlag(key, on);
                    return toggle;

                case SettingKind.Choice:
                    var choice = new SettingChoice(spec.Options);
                    choice.Changed += value => SetChoice(key, value);
                    return choice;

                case SettingKind.Dropdown:
                    var dropdown = new SettingDropdown(lists, spec.Options);
                    dropdown.Bounds = bounds;
                    // Resolution goes through the revert clock instead of a plain setter.
                    if (key == "resolution") { dropdown.Changed += ChooseResolution; }
                    else if (key == "frameLimit")
                    {
                        // Option values are invariant numbers, and "-1" for UNLIMITED parses to
                        // -1.
                        dropdown.Changed += value => SetNumber(key, double.Parse(value, CultureInfo.InvariantCulture));
                    }
                    else if (key == "activeDeck")
                    {
                        // The deck choice goes to the deck store without Commit, because no
                        // profile value changes.
                        dropdown.Changed += value => { decks.ActiveDeck = value; };
                    }
                    else { dropdown.Changed += value => SetChoice(key, value); }
                    return dropdown;

                case SettingKind.Slider:
                    var slider = new SettingSlider(spec.Minimum, spec.MaximumOn(Touch), spec.Format, spec.Step);
                    slider.Changed += value => SetNumber(key, value);
                    return slider;

                case SettingKind.Field:
                    var field = new SettingField();
                    field.Committed += text => SetConnection(key, text);
                    return field;

                case SettingKind.Action:
                    // The action row is a button whose words are the spec's Says.
                    var guide = ActionButton(key, spec.Says, "btn--glass", "plate--glass");
                    guide.clicked += ShowGuidesAgain;
                    return guide;

                default:
                    // Reached by Text rows, which become caption labels with their value from
                    // CreditsValue.
                    VisualElement credits = new Label(CreditsValue(key, spec.Says));
                    credits.AddToClassList("t-display");
                    credits.AddToClassList("t-caption");
                    credits.style.color = new Color(0.91f, 0.86f, 0.8f);
                    return credits;
            }
        }

        /// <summary>
        /// Four credit rows read their value from the running application; any other key shows its
        /// Says, or nothing.
        /// </summary>
        static string CreditsValue(string key, string says)
        {
            switch (key)
            {
                case "credits.product": return Application.productName.ToUpperInvariant();
                case "credits.company": return Application.companyName.ToUpperInvariant();
                case "credits.build": return VersionName.Current.ToUpperInvariant();
                case "credits.engine": return "UNITY " + Application.unityVersion.ToUpperInvariant();
            }
            return says ?? "";
        }

        /// <summary>
        /// The default slider format, used by every slider whose spec gives none.
        /// </summary>
        static readonly Func<double, string> Percent = SettingSlider.Percent;

        /// <summary>
        /// Values stored under displayMode, with upper-case labels.
        /// </summary>
        static readonly SettingOption[] DisplayModes =
        {
            Option("fullscreen", "FULLSCREEN"),
            Option("borderless", "BORDERLESS"),
            Option("windowed", "WINDOWED"),
        };
        static readonly SettingOption[] SoundSchemes = { Option("light", "LIGHT"), Option("dark", "DARK") };
        /// <summary>
        /// The desktop frame limit list; "-1" is the value stored for UNLIMITED.
        /// </summary>
        static readonly SettingOption[] FrameLimits =
        {
            Named("30", "30"),
            Named("60", "60"),
            Named("120", "120"),
            Named("144", "144"),
            Named("165", "165"),
            Named("240", "240"),
            Option("-1", "UNLIMITED"),
        };
        /// <summary>
        /// Choosing medium or high starts that tier's download in SetChoice.
        /// </summary>
        static readonly SettingOption[] ArtQualities = { Option("low", "LOW"), Option("medium", "MEDIUM"), Option("high", "HIGH") };
        static readonly SettingOption[] CardSpeeds = { Option("slow", "SLOW"), Option("normal", "NORMAL"), Option("fast", "FAST") };
        static readonly SettingOption[] Visions =
        {
            Option("off", "OFF"),
            Option("protanopia", "PROTANOPIA"),
            Option("deuteranopia", "DEUTERANOPIA"),
            Option("tritanopia", "TRITANOPIA"),
        };
        /// <summary>
        /// The hold keys offered for the two hotkey rows, with "none" as the first option.
        /// </summary>
        static readonly SettingOption[] Modifiers = { Option("none", "NONE"), Named("alt", "ALT"), Named("ctrl", "CTRL"), Named("shift", "SHIFT") };
        /// <summary>
        /// Each value is the narration code of a language, and each label is that language's own
        /// name. Japanese, Korean and Simplified Chinese take theirs from Typefaces.OwnNames.
        /// </summary>
        static readonly SettingOption[] Languages =
        {
            Named(Narration.Code(Language.English), "ENGLISH"),
            Named(Narration.Code(Language.Spanish), "ESPAÑOL"),
            Named(Narration.Code(Language.Portuguese), "PORTUGUÊS (PORTUGAL)"),
            Named(Narration.Code(Language.BrazilianPortuguese), "PORTUGUÊS (BRASIL)"),
            Named(Narration.Code(Language.Italian), "ITALIANO"),
            Named(Narration.Code(Language.French), "FRANÇAIS"),
            Named(Narration.Code(Language.German), "DEUTSCH"),
            Named(Narration.Code(Language.Dutch), "NEDERLANDS"),
            Named(Narration.Code(Language.Catalan), "CATALÀ"),
            Named(Narration.Code(Language.Danish), "DANSK"),
            Named(Narration.Code(Language.Norwegian), "NORSK"),
            Named(Narration.Code(Language.Swedish), "SVENSKA"),
            Named(Narration.Code(Language.Icelandic), "ÍSLENSKA"),
            Named(Narration.Code(Language.Russian), "РУССКИЙ"),
            Named(Narration.Code(Language.Japanese), Typefaces.OwnNames[Language.Japanese]),
            Named(Narration.Code(Language.Korean), Typefaces.OwnNames[Language.Korean]),
            Named(Narration.Code(Language.SimplifiedChinese), Typefaces.OwnNames[Language.SimplifiedChinese]),
        };
        /// <summary>
        /// The same languages, after a "match" option that follows the interface language.
        /// </summary>
        static readonly SettingOption[] CardLanguages =
        {
            Option("match", "MATCH INTERFACE"),
            Named(Narration.Code(Language.English), "ENGLISH"),
            Named(Narration.Code(Language.Spanish), "ESPAÑOL"),
            Named(Narration.Code(Language.Portuguese), "PORTUGUÊS (PORTUGAL)"),
            Named(Narration.Code(Language.BrazilianPortuguese), "PORTUGUÊS (BRASIL)"),
            Named(Narration.Code(Language.Italian), "ITALIANO"),
            Named(Narration.Code(Language.French), "FRANÇAIS"),
            Named(Narration.Code(Language.German), "DEUTSCH"),
            Named(Narration.Code(Language.Dutch), "NEDERLANDS"),
            Named(Narration.Code(Language.Catalan), "CATALÀ"),
            Named(Narration.Code(Language.Danish), "DANSK"),
            Named(Narration.Code(Language.Norwegian), "NORSK"),
            Named(Narration.Code(Language.Swedish), "SVENSKA"),
            Named(Narration.Code(Language.Icelandic), "ÍSLENSKA"),
            Named(Narration.Code(Language.Russian), "РУССКИЙ"),
            Named(Narration.Code(Language.Japanese), Typefaces.OwnNames[Language.Japanese]),
            Named(Narration.Code(Language.Korean), Typefaces.OwnNames[Language.Korean]),
            Named(Narration.Code(Language.SimplifiedChinese), Typefaces.OwnNames[Language.SimplifiedChinese]),
        };

        /// <summary>
        /// Every setting row the sheet has, in the order the sheet shows them. Rows marked Live stay live during a
        /// duel on both builds; rows marked LiveOnTouch only on the touch build.
        /// </summary>
        static readonly SettingsScreen.Spec[] Catalogue =
        {
            Live(DesktopOnly(Dropdown(SettingsTab.Video, "resolution", "Resolution", "", new SettingOption[0]))),
            Live(DesktopOnly(Choice(SettingsTab.Video, "displayMode", "Display mode", "BORDERLESS RECOMMENDED FOR ALT-TAB", DisplayModes))),
            Live(OnTouch(Dropdown(SettingsTab.Video, "frameLimit", "Frame limit", "CAPPING SAVES HEAT ON LAPTOPS", FrameLimits),
                "CAPPING SAVES BATTERY AND HEAT")),
            Live(DesktopOnly(Toggle(SettingsTab.Video, "vsync", "VSync", "REMOVES TEARING, ADDS A FRAME OF LATENCY"))),
            Live(DesktopOnly(Toggle(SettingsTab.Video, "limitInBackground", "Limit resources while backgrounded",
                "SLOWER BEHIND OTHER APPS OR MINIMISED"))),
            Choice(SettingsTab.Video, "cardArtQuality", "Card art quality", "FULL-ART CARDS LOAD AT THIS TIER", ArtQualities),
            Toggle(SettingsTab.Video, "placeholderArt", "AI placeholder art", "OFF HIDES ART NOT YET COMMISSIONED FROM AN ARTIST"),
            Slider(SettingsTab.Video, "brightness", "Brightness", "CALIBRATE UNTIL THE DARK TILES SEPARATE", 0, 1),
            Live(Slider(SettingsTab.Audio, "masterVolume", "Master volume", "EVERYTHING, BEFORE THE MIXER", 0, 1)),
            Live(Slider(SettingsTab.Audio, "music", "Music", "MENU AND DUEL SCORE", 0, 1)),
            Live(Slider(SettingsTab.Audio, "soundEffects", "Sound effects", "CARDS, BOARD AND INTERFACE", 0, 1)),
            Live(Choice(SettingsTab.Audio, "interfaceSounds", "Interface sounds",
                "MENUS AND THE DUEL'S BUTTONS · CARDS SOUND THE SAME", SoundSchemes)),
            Live(OnTouch(Toggle(SettingsTab.Audio, "muteWhenUnfocused", "Mute when unfocused", "SILENT WHILE ANOTHER WINDOW IS IN FRONT"),
                "SILENT WHILE ANOTHER APP IS IN FRONT")),
            Live(Choice(SettingsTab.Gameplay, "cardAnimationSpeed", "Card animation speed", "DRAWS, PLAYS AND FLIPS", CardSpeeds)),
            Live(Toggle(SettingsTab.Gameplay, "showOpponentTimers", "Show opponent timers", "THEIR ROPE AROUND THEIR AVATAR")),
            Live(Toggle(SettingsTab.Gameplay, "autoChooseOnlyOption", "Auto-choose the only option", "TAKE A MOVE THAT IS THE ONLY ONE LEFT")),
            Live(Toggle(SettingsTab.Gameplay, "confirmMultipleChoice", "Confirm multiple choice", "PAYMENTS AND REFUNDS WAIT FOR OK")),
            Live(Slider(SettingsTab.Gameplay, "notificationSeconds", "Notification time", "HOW LONG A NOTICE STAYS · 0 TURNS THEM OFF",
                0, 5, 1, SettingSlider.Seconds)),
            Dropdown(SettingsTab.Gameplay, "activeDeck", "Default queue deck", "THE DECK YOU QUEUE WITH", new SettingOption[0],
                says: NoDecksYet),
            Action(SettingsTab.Gameplay, GuidesAgainRow, "Show guides again", "EACH SCREEN'S GUIDE SHOWS THE NEXT TIME IT OPENS",
                GuidesAgainWord),
            Field(SettingsTab.Gameplay, "webServer", "Web server", "BASE URL OF THE ACCOUNT SERVER"),
            Field(SettingsTab.Gameplay, "gameServer", "Game server", "HOST:PORT OF THE MATCH SERVER"),
            Live(DesktopOnly(Choice(SettingsTab.Controls, "showCountsHotkey", "Show counts", "HOLD TO READ EVERY ZONE'S COUNT", Modifiers))),
            Live(DesktopOnly(Choice(SettingsTab.Controls, "showOptionsHotkey", "Show options", "HOLD TO SEE A MOVE BEFORE IT IS TAKEN", Modifiers))),
            LiveOnTouch(OnTouch(Slider(SettingsTab.Accessibility, "textSize", "Text size", "TYPE ONLY, PANELS STAY PUT", 0.85, 1.3),
                null, TouchTextSizeMaximum)),
            Toggle(SettingsTab.Accessibility, "highContrastUi", "High contrast UI", "SOLID PANELS EVERYWHERE"),
            Live(Toggle(SettingsTab.Accessibility, "reduceMotion", "Reduce motion", "NO TRANSITIONS, NO CAROUSEL")),
            Dropdown(SettingsTab.Accessibility, "colourblindMode", "Colourblind mode", "RESOURCE COLOURS FROM A SAFE PALETTE", Visions),
            Dropdown(SettingsTab.Language, "interfaceLanguage", "Interface language", "MENUS AND THE BOARD", Languages),
            Dropdown(SettingsTab.Language, "cardTextLanguage", "Card text language", "MATCH THE INTERFACE, OR NOT", CardLanguages),
            Text("credits.product", "Product", null),
            Text("credits.company", "Company", null),
            Text("credits.build", "Build", null),
            Text("credits.engine", "Engine", null),
            Text("credits.rendering", "Rendering", "UNIVERSAL RENDER PIPELINE"),
            Text("credits.input", "Input", "UNITY INPUT SYSTEM"),
            Text("credits.type", "Typefaces", "CINZEL · SPECTRAL · NOTO SERIF"),
            Text("credits.licence", "Type licence", "SIL OPEN FONT LICENCE 1.1"),
        };

        /// <summary>
        /// Each marker sets a flag on the spec and returns the same object, so markers can be
        /// nested in any order around a factory call.
        /// </summary>
        static SettingsScreen.Spec DesktopOnly(SettingsScreen.Spec spec) { spec.DesktopOnly = true; return spec; }
        static SettingsScreen.Spec Live(SettingsScreen.Spec spec) { spec.Live = true; return spec; }

        /// <summary>
        /// Marks a row as live during a duel on the touch build only.
        /// </summary>
        static SettingsScreen.Spec LiveOnTouch(SettingsScreen.Spec spec)
        {
            spec.LiveOnTouch = true;
            return spec;
        }

        /// <summary>
        /// The defaults leave the desktop values in force. textSize uses this to allow up to 1.6 on
        /// touch against 1.3 on desktop, and frameLimit uses it only for its touch hint.
        /// </summary>
        static SettingsScreen.Spec OnTouch(SettingsScreen.Spec spec, string hint = null, double maximum = 0)
        {
            spec.TouchHint = hint;
            spec.TouchMaximum = maximum;
            return spec;
        }

        /// <summary>
        /// Builds an option through SettingOption.Worded.
        /// </summary>
        static SettingOption Option(string value, string label) => SettingOption.Worded(value, label);

        /// <summary>
        /// Builds an option with the constructor, as used for numbers, deck ids and language names.
        /// </summary>
        static SettingOption Named(string value, string label) => new SettingOption(value, label);

        /// <summary>
        /// Each factory sets the fields for one kind; other fields keep their defaults, so a
        /// slider's range stays zero on every other kind.
        /// </summary>
        static SettingsScreen.Spec Toggle(SettingsTab tab, string key, string label, string hint,
            bool placeholder = false) =>
            new SettingsScreen.Spec { Tab = tab, Key = key, Label = label, Hint = hint,
                Kind = SettingKind.Toggle, Placeholder = placeholder };

        static SettingsScreen.Spec Choice(SettingsTab tab, string key, string label, string hint,
            SettingOption[] options, bool placeholder = false) =>
            new SettingsScreen.Spec { Tab = tab, Key = key, Label = label, Hint = hint, Kind = SettingKind.Choice,
                Options = options, Placeholder = placeholder };

        static SettingsScreen.Spec Dropdown(SettingsTab tab, string key, string label, string hint,
            SettingOption[] options, bool placeholder = false, string says = null) =>
            new SettingsScreen.Spec { Tab = tab, Key = key, Label = label, Hint = hint, Kind = SettingKind.Dropdown,
                Options = options, Placeholder = placeholder, Says = says };

        /// <summary>
        /// A step of zero and a null format are the defaults; a null format becomes Percent.
        /// </summary>
        static SettingsScreen.Spec Slider(SettingsTab tab, string key, string label, string hint,
            double minimum, double maximum, double step = 0, Func<double, string> format = null) =>
            new SettingsScreen.Spec { Tab = tab, Key = key, Label = label, Hint = hint, Kind = SettingKind.Slider,
                Minimum = minimum, Maximum = maximum, Step = step, Format = format ?? Percent };

        /// <summary>
        /// Field rows carry no options; Refusal checks them by key.
        /// </summary>
        static SettingsScreen.Spec Field(SettingsTab tab, string key, string label, string hint) =>
            new SettingsScreen.Spec { Tab = tab, Key = key, Label = label, Hint = hint, Kind = SettingKind.Field };

        /// <summary>
        /// Says becomes the button's words.
        /// </summary>
        static SettingsScreen.Spec Action(SettingsTab tab, string key, string label, string hint, string says) =>
            new SettingsScreen.Spec { Tab = tab, Key = key, Label = label, Hint = hint, Kind = SettingKind.Action, Says = says };

        /// <summary>
        /// Text rows always go to the Credits tab with an empty hint; Says is the shown value
        /// unless CreditsValue replaces it.
        /// </summary>
        static SettingsScreen.Spec Text(string key, string label, string says) =>
            new SettingsScreen.Spec { Tab = SettingsTab.Credits, Key = key, Label = label, Hint = "", Kind = SettingKind.Text, Says = says };

        /// <summary>
        /// One catalogue entry. It is mutable so that the marker methods can set flags on an entry
        /// after the factories build it.
        /// </summary>
        sealed class Spec
        {
            internal SettingsTab Tab;
            internal string Key;
            internal string Label;
            internal string Hint;
            internal SettingKind Kind;
            internal SettingOption[] Options;
            /// <summary>A slider's range; both zero for every kind that has none.</summary>
            internal double Minimum;
            /// <summary>
            /// The top of a slider's range on desktop; MaximumOn may replace it on touch.
            /// </summary>
            internal double Maximum;
            /// <summary>
            /// Passed to SettingSlider with the range and format; zero is the default that Slider
            /// gives.
            /// </summary>
            internal double Step;
            /// <summary>
            /// Turns a slider value into its shown text, Percent unless the spec names another.
            /// </summary>
            internal Func<double, string> Format;
            /// <summary>
            /// Makes Build register the row's control with the placeholder registry.
            /// </summary>
            internal bool Placeholder;
            /// <summary>
            /// Used three ways: a dropdown's words when nothing is chosen, an action button's
            /// words, and a credits row's value.
            /// </summary>
            internal string Says;
            /// <summary>True for a setting the touch build leaves out; its row is never built there.</summary>
            internal bool DesktopOnly;
            /// <summary>The hint the touch build says instead, or <c>null</c> to say <see cref="Hint"/> on both builds.</summary>
            internal string TouchHint;
            /// <summary>A touch-specific maximum; zero keeps <see cref="Maximum"/>.</summary>
            internal double TouchMaximum;
            /// <summary>
            /// Keeps the row enabled by InTheDuel on both builds.
            /// </summary>
            internal bool Live;
            /// <summary>
            /// Keeps the row enabled by InTheDuel on the touch build only.
            /// </summary>
            internal bool LiveOnTouch;

            /// <summary>
            /// A null TouchHint keeps Hint on touch. An empty TouchHint would replace it with
            /// nothing.
            /// </summary>
            internal string HintOn(bool touch) => touch && TouchHint != null ? TouchHint : Hint;
            /// <summary>
            /// Only a positive TouchMaximum replaces Maximum. For textSize on touch, 1.6 replaces
            /// 1.3.
            /// </summary>
            internal double MaximumOn(bool touch) => touch && TouchMaximum > 0 ? TouchMaximum : Maximum;
        }

        /// <summary>
        /// One title per tab; the Video tab is titled DISPLAY.
        /// </summary>
        static readonly Dictionary<SettingsTab, string> Titles = new Dictionary<SettingsTab, string>
        {
            [SettingsTab.Video] = "DISPLAY",
            [SettingsTab.Audio] = "AUDIO",
            [SettingsTab.Gameplay] = "GAMEPLAY",
            [SettingsTab.Controls] = "CONTROLS",
            [SettingsTab.Accessibility] = "ACCESSIBILITY",
            [SettingsTab.Language] = "LANGUAGE",
            [SettingsTab.Credits] = "CREDITS",
        };

        /// <summary>
        /// The note under each tab's title. Credits' note is empty, so ShowTab hides the note label
        /// on that tab.
        /// </summary>
        static readonly Dictionary<SettingsTab, string> Notes = new Dictionary<SettingsTab, string>
        {
            [SettingsTab.Video] = "Changes apply immediately. Resolution reverts after 15 seconds if unconfirmed.",
            [SettingsTab.Audio] = "Volumes apply as you drag.",
            [SettingsTab.Gameplay] = "Duel behaviour and the servers you play on.",
            [SettingsTab.Controls] = "Keys held during a duel.",
            [SettingsTab.Accessibility] = "These apply to the menus.",
            [SettingsTab.Language] = "Menus and duels follow the interface. Cards follow the card text row.",
            [SettingsTab.Credits] = "",
        };
    }
}
