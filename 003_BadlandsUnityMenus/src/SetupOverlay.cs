using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    // The setup overlay: a short walk through the settings rows each step
    // shows, or a single-step notice about placeholder art.
    public sealed class SetupOverlay
    {
        /// <summary>
        /// Filled by MenuWords.Format with the one-based step number and the step count, so the
        /// walk's third step reads "STEP 3 OF 4".
        /// </summary>
        public const string StepWords = "STEP {0} OF {1}";
        public const string WelcomeTitle = "WELCOME TO BADLANDS TCG";
        public const string LanguageTitle = "LANGUAGE";
        public const string SoundTitle = "SOUND";
        public const string ReadabilityTitle = "READABILITY";
        public const string PlaceholderArtTitle = "PLACEHOLDER ART";
        public const string LanguageLine =
            "Choose the language the menus and duels are shown in.";
        public const string SoundLine =
            "Choose how the interface sounds, and how loud the game plays.";
        public const string ReadabilityLine =
            "Size the type, and choose what makes the screen easiest to read.";
        public const string PlaceholderArtLine =
            "Until The Badlands is fully funded, several cards use AI art as a placeholder. The Badlands will never sell anything, or release a set to players, until all of its art is commissioned from real artists. Turn AI placeholder art off to show those cards without art.";
        public const string LaterLine =
            "You can change all of this later under Settings.";
        public const string BackWord = "BACK";
        public const string NextWord = "NEXT";
        public const string FinishWord = "FINISH";
        public const string SkipWord = "SKIP";

        // The veil behind the plate; it catches clicks so they never reach
        // the scene behind.
        public const string ScrimClass = "setup__scrim";

        /// <summary>The whole set-up, in order.</summary>
        private static readonly SetupStep[] Order = new[]
        {
            SetupStep.Language,
            SetupStep.Sound,
            SetupStep.Readability,
            SetupStep.PlaceholderArt
        };

        /// <summary>The notice's single step.</summary>
        private static readonly SetupStep[] Notice = new[] { SetupStep.PlaceholderArt };
        /// <summary>
        /// The NEXT button's own label, kept so Show can switch its words between NEXT and FINISH
        /// without searching the button each time.
        /// </summary>
        private readonly Label nextLabel;
        private readonly VisualElement head;
        /// <summary>
        /// Called exactly once per close; Close returns early when the overlay is not showing, so a
        /// second Skip or Finish never calls it again.
        /// </summary>
        private readonly Action closed;
        /// <summary>The element that held interface focus when the overlay opened; focus returns there on close.</summary>
        private VisualElement caretWas;
        private readonly Dictionary<SetupStep, VisualElement> pages =
            new Dictionary<SetupStep, VisualElement>();
        private readonly List<SettingRow> rows = new List<SettingRow>();
        private readonly List<VisualElement> pips = new List<VisualElement>();
        /// <summary>
        /// The steps being walked: Order for first run, Notice for the notice. Its length decides
        /// NoticeOnly, so Notice must stay one long and Order longer.
        /// </summary>
        private SetupStep[] taken = Order;

        /// <summary>
        /// Build the overlay hidden in <paramref name="layer"/>. It owns no
        /// setting: <paramref name="settings"/> owns the rows it lends the
        /// steps, and <paramref name="closed"/> is called when the overlay closes.
        /// </summary>
        public SetupOverlay(VisualElement layer, SettingsScreen settings, Action closed)
        {
            if (layer == null) throw new ArgumentNullException("layer");
            Settings = settings ?? throw new ArgumentNullException("settings");
            this.closed = closed ?? throw new ArgumentNullException("closed");

            // Built in a fixed order: scrim first so it sits behind the plate, then the plate,
            // whose head, texts, rows and footer stack in the order they are added.
            Root = Element("setup", "setup");
            // A scrim fills the overlay behind the plate, so clicks land HERE
            // and not on the scene behind.
            Root.Add(Element("setup-scrim", ScrimClass));

            Plate = Element("plate", "panel", "panel--cut", "setup__plate");
            Plate.Add(Element(null, "plate", "plate--panel-12", "depth-panel"));
            Plate.Add(Element(null, "plate", "plate--panel-12"));
            Plate.Add(Element(null, "plate", "plate--keyline", "plate--keyline-12"));

            head = Element("head", "setup__head");
            Steps = Text<Label>("steps", "t-display", "t-caption", "setup__steps");
            head.Add(Steps);
            var dots = Element("pips", "setup__pips");
            // One pip per step of the full walk; the notice hides the whole head, so its pips
            // never show.
            foreach (var step in Order)
            {
                var pip = Element(null, "setup__pip");
                pips.Add(pip);
                dots.Add(pip);
            }
            head.Add(dots);
            Plate.Add(head);

            Welcome = Text<Label>("welcome", "t-display", "t-gold", "setup__welcome");
            MenuWords.Put(Welcome, WelcomeTitle);
            Plate.Add(Welcome);
            Title = Text<Label>("title", "t-display", "setup__title");
            Plate.Add(Title);
            Line = Text<Label>("line", "t-body", "setup__line");
            Plate.Add(Line);

            // One page per step, holding the rows lent for that step's keys.
            var body = Element("rows", "setup__rows");
            // Every step's page is built up front, so all rows are lent once here and Show only
            // flips page visibility.
            foreach (var step in Order)
            {
                var page = Element("step-" + step.ToString().ToLowerInvariant(), "setup__page");
                foreach (var key in KeysOf(step))
                {
                    // Rows are borrowed from the settings screen, so changes made here land on the
                    // same settings the Settings screen edits.
                    var row = settings.Lend(key, Root);
                    // A lent toggle takes keyboard focus.
                    if (row.Control is SettingToggle toggle) toggle.focusable = true;
                    rows.Add(row);
                    page.Add(row.Element);
                }
                pages[step] = page;
                body.Add(page);
            }
            Plate.Add(body);

            Later = Text<Label>("later", "t-body", "setup__later");
            MenuWords.Put(Later, LaterLine);
            Plate.Add(Later);

            var foot = Element("footer", "setup__foot");
            SkipButton = FooterButton("skip", SkipWord, false);
            SkipButton.clicked += Skip;
            foot.Add(SkipButton);
            foot.Add(Element(null, "setup__gap"));
            BackButton = FooterButton("back", BackWord, false);
            BackButton.clicked += Previous;
            foot.Add(BackButton);
            NextButton = FooterButton("next", NextWord, true);
            NextButton.AddToClassList("setup__next");
            NextButton.clicked += Next;
            nextLabel = NextButton.Q<Label>(null, "btn__label");
            foot.Add(NextButton);
            Plate.Add(foot);

            Root.Add(Plate);

            Root.focusable = true;
            // Trickle-down handlers on Root see keys and navigation before any child, so the
            // overlay decides Tab, Enter and arrow handling ahead of its controls.
            Root.RegisterCallback<KeyDownEvent>(Typed, TrickleDown.TrickleDown);
            // Navigation move and submit are swallowed outright; keyboard moves go through Typed
            // and Move instead of the panel's own navigation.
            Root.RegisterCallback<NavigationMoveEvent>(Mine, TrickleDown.TrickleDown);
            Root.RegisterCallback<NavigationSubmitEvent>(Mine, TrickleDown.TrickleDown);
            Root.style.display = DisplayStyle.None;
            layer.Add(Root);

            // Fills the texts and pages for the first step while still hidden, so the first Open
            // shows a finished plate.
            Show(SetupStep.Language);
        }

        /// <summary>The settings screen whose rows the steps show.</summary>
        public SettingsScreen Settings { get; }
        /// <summary>
        /// Whether this is the single-step notice rather than the first-run walk.
        /// </summary>
        public bool NoticeOnly { get { return taken.Length == 1; } }

        /// <summary>Root: <c>setup</c>; Scrim: <c>setup__scrim</c> (the one full-size catcher).</summary>
        public VisualElement Root { get; }
        /// <summary>The cut panel holding the head, texts, rows and footer.</summary>
        public VisualElement Plate { get; }
        /// <summary>"STEP n OF N". Local.</summary>
        public Label Steps { get; }
        /// <summary>The welcome's gold title. Local.</summary>
        public Label Welcome { get; }
        /// <summary>Each step's own heading. Local.</summary>
        public Label Title { get; }

        /// <summary>Each step's line. Local.</summary>
        public Label Line { get; }
        /// <summary>"You can change all of this later under Settings." Local.</summary>
        public Label Later { get; }
        /// <summary>The footer's BACK button.</summary>
        public Button BackButton { get; }
        /// <summary>The footer's NEXT button; FINISH on the last step.</summary>
        public Button NextButton { get; }
        /// <summary>The footer's SKIP button.</summary>
        public Button SkipButton { get; }
        /// <summary>Whether the overlay is up.</summary>
        public bool Showing { get; private set; }
        /// <summary>
        /// Whether the placeholder-art step has been shown; it stays set after
        /// paging back.
        /// </summary>
        public bool SawPlaceholderArt { get; private set; }

        /// <summary>The step on screen.</summary>
        public SetupStep Step { get; private set; }
        /// <summary>The rows lent to the steps.</summary>
        public IReadOnlyList<SettingRow> Rows { get { return rows; } }

        /// <summary>
        /// Every element the step on screen can be focused through, in Tab
        /// order: that step's rows, then the footer buttons shown.
        /// </summary>
        public IReadOnlyList<VisualElement> FocusOrder
        {
            get
            {
                var order = new List<VisualElement>();
                foreach (var row in rows)
                {
                    // Only rows on the page on screen take part; rows of hidden pages are skipped.
                    if (!pages[Step].Contains(row.Element)) continue;
                    if (row.Control is SettingDropdown dropdown) order.Add(dropdown.Button);
                    else if (row.Control is SettingToggle toggle) order.Add(toggle);
                }
                // The order mirrors what Show makes visible: SKIP only in the walk, BACK only
                // after the first step, NEXT always, so NEXT is never missing and the list is
                // never empty.
                if (!NoticeOnly) order.Add(SkipButton);
                if (Array.IndexOf(taken, Step) > 0) order.Add(BackButton);
                order.Add(NextButton);
                return order;
            }
        }

        /// <summary>Move focus by <paramref name="step"/> along <see cref="FocusOrder"/>, wrapping.</summary>
        public void Move(int step)
        {
            var order = FocusOrder;
            // Holding climbs ancestors, so focus inside a dropdown's button or a toggle's parts
            // still counts as that entry.
            var at = Holding(order);
            // Held nowhere: forward starts at the first element, backward at the last.
            at = at < 0 ? (step > 0 ? 0 : order.Count - 1)
                        : ((at + step) % order.Count + order.Count) % order.Count;
            order[at].Focus();
        }

        /// <summary>The row lent for a key.</summary>
        public SettingRow Row(string key)
        {
            foreach (var row in rows) if (row.Key == key) return row;
            // An unknown key is a caller mistake, so it throws rather than returning null.
            throw new ArgumentException("the setup has no row keyed " + key, "key");
        }

        /// <summary>
        /// The settings keys a step shows.
        /// </summary>
        public IEnumerable<string> KeysOf(SetupStep step)
        {
            switch (step)
            {
                case SetupStep.Language:
                    yield return "interfaceLanguage";
                    break;
                case SetupStep.Sound:
                    yield return "interfaceSounds";
                    yield return "masterVolume";
                    break;
                case SetupStep.PlaceholderArt:
                    yield return "placeholderArt";
                    break;
                default:
                    // The accessibility page's rows.
                    foreach (var row in Settings.RowsOn(SettingsTab.Accessibility)) yield return row.Key;
                    break;
            }
        }

        /// <summary>First run: the walk on screen, focus on NEXT.</summary>
        public void Open()
        {
            taken = Order;
            Raise(SetupStep.Language);
        }

        /// <summary>The placeholder-art notice alone, focus on NEXT.</summary>
        public void OpenNotice()
        {
            taken = Notice;
            Raise(SetupStep.PlaceholderArt);
        }

        /// <summary>
        /// Shared by both openers; a call while already showing only refreshes rows, changes step
        /// and refocuses NEXT, without replaying the sound or overwriting the remembered focus.
        /// </summary>
        private void Raise(SetupStep step)
        {
            // Refresh every lent row before showing.
            foreach (var row in rows) Settings.Show(row);
            Show(step);
            if (!Showing)
            {
                // Restored on close.
                caretWas = Root.panel?.focusController?.focusedElement as VisualElement;
                Showing = true;
                Root.style.display = DisplayStyle.Flex;
                Badlands.Unity.Presentation.Sounds.Play(Badlands.Unity.Presentation.SoundCue.DialogOpen);
            }
            NextButton.Focus();
        }

        /// <summary>Show a step: its heading, line, rows and footer.</summary>
        public void Show(SetupStep step)
        {
            // An open list closes when the step changes.
            CloseList();
            Step = step;
            // at is -1 if the step is not in taken; then no step counts as first or last, the
            // counter reads "STEP 0 OF n" and no pip lights.
            int at = Array.IndexOf(taken, step), last = taken.Length - 1, of = taken.Length;
            bool first = at == 0, lastStep = at == last;
            // Only ever set, never cleared, so paging back from the art step leaves it true.
            SawPlaceholderArt |= step == SetupStep.PlaceholderArt;
            // Passed as a function, so the words can be rebuilt later, such as after a language
            // change, with the same numbers.
            MenuWords.Put(Steps, () => MenuWords.Format(StepWords, at + 1, of));
            MenuWords.Put(Title, TitleOf(step));
            MenuWords.Put(Line, LineOf(step));
            MenuWords.Put(nextLabel, lastStep ? FinishWord : NextWord);
            Welcome.style.display = step == SetupStep.Language ? DisplayStyle.Flex : DisplayStyle.None;
            // The notice has one step, so the step counter, pips and SKIP are hidden for it.
            head.style.display = NoticeOnly ? DisplayStyle.None : DisplayStyle.Flex;
            SkipButton.style.display = NoticeOnly ? DisplayStyle.None : DisplayStyle.Flex;
            BackButton.style.display = first ? DisplayStyle.None : DisplayStyle.Flex;
            foreach (var page in pages) page.Value.style.display = page.Key == step ? DisplayStyle.Flex : DisplayStyle.None;
            // Pips up to and including the current step light up, so step 2 of 4 lights the first
            // two.
            for (int i = 0; i < pips.Count; i++) pips[i].EnableInClassList("setup__pip--on", i <= at);
        }

        /// <summary>Next; the last step's Next finishes.</summary>
        public void Next()
        {
            int at = Array.IndexOf(taken, Step);
            // On the last step NEXT finishes; in the notice its only step is also the last, so one
            // press closes it.
            if (at == taken.Length - 1) { Finish(); return; }
            Show(taken[at + 1]);
            NextButton.Focus();
        }

        /// <summary>Back, except on the first step, where there is none.</summary>
        public void Previous()
        {
            int at = Array.IndexOf(taken, Step);
            if (at > 0) Show(taken[at - 1]);
        }

        /// <summary>Finish hides the setup and reaches the scene.</summary>
        public void Finish() { Close(); }

        /// <summary>Skip closes the walk; the notice shows no SKIP.</summary>
        public void Skip() { Close(); }

        /// <summary>
        /// B inside an open list closes the list; otherwise it steps back.
        /// </summary>
        public void GoBack()
        {
            if (!CloseList()) Previous();
        }

        /// <summary>Close any open dropdown list; whether one was open.</summary>
        public bool CloseList()
        {
            foreach (var row in rows)
                if (row.Control is SettingDropdown dropdown && dropdown.IsOpen)
                {
                    dropdown.Close();
                    return true;
                }
            return false;
        }

        /// <summary>The heading a step shows.</summary>
        public static string TitleOf(SetupStep step)
        {
            switch (step)
            {
                case SetupStep.Language: return LanguageTitle;
                case SetupStep.Sound: return SoundTitle;
                case SetupStep.PlaceholderArt: return PlaceholderArtTitle;
                default: return ReadabilityTitle;
            }
        }

        /// <summary>The line a step shows.</summary>
        public static string LineOf(SetupStep step)
        {
            switch (step)
            {
                case SetupStep.Language: return LanguageLine;
                case SetupStep.Sound: return SoundLine;
                case SetupStep.PlaceholderArt: return PlaceholderArtLine;
                default: return ReadabilityLine;
            }
        }

        private void Typed(KeyDownEvent pressed)
        {
            // Tab cycles the overlay's own focus order; Enter presses the
            // focused control. Either way the key stops here.
            switch (pressed.keyCode)
            {
                case KeyCode.Tab: Move(pressed.shiftKey ? -1 : 1); break;
                case KeyCode.Return:
                case KeyCode.KeypadEnter: Pressed(); break;
                // Other keys pass through untouched unless they carry a tab or line-break
                // character, which is stopped so it never types into a field.
                default: if (pressed.character != '\t' && pressed.character != '\n' && pressed.character != '\r') return; break;
            }
            Mine(pressed);
        }

        /// <summary>Activate whatever holds interface focus; a press held nowhere is left alone.</summary>
        private void Pressed()
        {
            var order = FocusOrder;
            var held = Holding(order);
            if (held < 0) return;
            var current = order[held];
            if (current == NextButton) { Next(); return; }
            if (current == BackButton)
            {
                Previous();
                // BACK is hidden on the first step, so focus moves to NEXT there.
                (Array.IndexOf(taken, Step) > 0 ? BackButton : NextButton).Focus(); return;
            }
            if (current == SkipButton) { Skip(); return; }
            // Only the row whose control, or dropdown button, is the focused element is acted on;
            // at most one matches.
            foreach (var row in rows)
            {
                if (row.Control is SettingDropdown dropdown && dropdown.Button == current) dropdown.Toggle();
                else if (row.Control == current && current is SettingToggle toggle) toggle.Flip();
            }
        }

        /// <summary>The index in <paramref name="order"/> of the focused element or its nearest listed ancestor; -1 when none.</summary>
        private int Holding(IReadOnlyList<VisualElement> order)
        {
            var holder = Root.panel?.focusController?.focusedElement as VisualElement;
            while (holder != null)
            {
                for (int i = 0; i < order.Count; i++) if (order[i] == holder) return i;
                holder = holder.parent;
            }
            return -1;
        }

        private void Mine(EventBase key)
        {
            // Tells the focus controller to ignore the event as well as stopping it, so the panel
            // does not move focus on its own.
            Root.panel?.focusController?.IgnoreEvent(key);
            key.StopPropagation();
        }

        /// <summary>Close the overlay, restore focus, and tell the scene.</summary>
        private void Close()
        {
            if (!Showing) return;
            // An open dropdown list would otherwise stay open after its rows are hidden.
            CloseList();
            Showing = false;
            Root.style.display = DisplayStyle.None;
            Badlands.Unity.Presentation.Sounds.Play(Badlands.Unity.Presentation.SoundCue.UiClickBack);
            // The remembered element is cleared after use so a later open captures fresh focus.
            caretWas?.Focus();
            caretWas = null;
            // Called last, after the overlay is hidden and focus restored, so the scene sees the
            // overlay already gone.
            closed();
        }

        private static VisualElement Element(string name, params string[] classes)
        {
            var element = new VisualElement { name = name };
            foreach (var type in classes) element.AddToClassList(type);
            return element;
        }

        private static T Text<T>(string name, params string[] classes) where T : TextElement, new()
        {
            var text = new T { name = name };
            foreach (var type in classes) text.AddToClassList(type);
            return text;
        }

        private static Button FooterButton(string name, string words, bool primary)
        {
            var button = new Button { name = name };
            button.AddToClassList("btn");
            button.AddToClassList(primary ? "btn--primary" : "btn--glass");
            if (primary)
            {
                button.Add(Element(null, "plate", "plate--primary"));
            }
            else
            {
                button.Add(Element(null, "plate", "plate--glass-edge"));
                button.Add(Element(null, "plate", "plate--glass", "plate--inset-1"));
            }
            var label = Text<Label>(null, "btn__label", "t-display");
            MenuWords.Put(label, words);
            button.Add(label);
            return button;
        }
    }
}
