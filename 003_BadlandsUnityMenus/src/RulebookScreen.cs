/*
 * Shows the rulebook fetched through the session, either as a document with an outline or as a
 * status message. LoadAsync asks the session for the rulebook; on success Show parses the markdown
 * into the document scroll view and BuildSidebar lists its chapters, sections and rules in the
 * sidebar, and otherwise Say hides both behind the notice. Every scroll of the document runs
 * Track, which picks the entry being read, and Mark lights it and opens its chapter; Follow
 * scrolls to a heading and records the offset so the scroll it causes keeps its mark. Clear drops
 * all built state together, so the lookups always describe the document on screen.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    public sealed class RulebookScreen
    {
        public const string TitleWord = "RULEBOOK";
        public const string LoadingWord = "LOADING THE RULEBOOK";
        public const string ContentsWord = "CONTENTS";

        // A chapter carries .rulebook__chapter--open while its sections are shown, and an
        // outline entry carries .rulebook__entry--on while the page is reading it.
        public const string EntryClass = "rulebook__entry";
        public const string EntryOnClass = "rulebook__entry--on";
        public const string OpenClass = "rulebook__chapter--open";

        // Drawer pages apply .rulebook--drawer while the contents are shown over the document.
        public const string DrawerClass = "rulebook--drawer";

        /// <summary>
        /// Maps a heading anchor to its heading element; RulebookMarkdown.Build fills it, and
        /// Follow, Track and Listed read each heading's layout position from it.
        /// </summary>
        readonly MenuSession session;
        readonly VisualElement screen;
        readonly Dictionary<string, VisualElement> anchors = new Dictionary<string, VisualElement>(StringComparer.Ordinal);
        /// <summary>
        /// Outline entries in document order; a list rather than a dictionary because Track and
        /// Listed depend on that order.
        /// </summary>
        readonly List<KeyValuePair<string, VisualElement>> entries = new List<KeyValuePair<string, VisualElement>>();
        /// <summary>
        /// Only chapter anchors, each mapped to the sidebar group built for it.
        /// </summary>
        readonly Dictionary<string, Chapter> chapters = new Dictionary<string, Chapter>(StringComparer.Ordinal);

        // Every listed anchor to the chapter it falls under, the chapter's own first.
        readonly Dictionary<string, Chapter> within = new Dictionary<string, Chapter>(StringComparer.Ordinal);
        readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// The markdown currently built into the document, or null when nothing is built; LoadAsync
        /// then shows the loading word, and Show rebuilds for any markdown.
        /// </summary>
        string built;
        /// <summary>
        /// The offset Follow scrolled to, kept until a scroll lands more than one unit away from
        /// it.
        /// </summary>
        float? followedAt;

        public RulebookScreen(VisualElement root, MenuSession session, Func<bool> back)
        {
            if (root == null) throw new ArgumentNullException("root");
            this.session = session ?? throw new ArgumentNullException("session");
            screen = Required<VisualElement>(root, "rulebook");
            Chrome = new TopBarScreen(root, TitleWord, back);
            VisualElement bar = Required<VisualElement>(root, "topbar");
            // Hides these parts of the top bar; any part the bar lacks is skipped.
            foreach (string part in new[] { "divider", "subject", "status" })
            {
                VisualElement element = bar.Q(part);
                if (element != null) element.style.display = DisplayStyle.None;
            }
            Drawer = ContentsButton();
            // One button serves both ways: a press closes an open drawer, and otherwise opens it.
            Drawer.clicked += () => { if (!CloseDrawer()) OpenDrawer(); };
            Required<VisualElement>(bar, "actions").Add(Drawer);
            Document = Required<ScrollView>(root, "document");
            Sidebar = Required<ScrollView>(root, "sidebar");
            Status = Required<Label>(root, "notice");
            // A completed task, so awaiting Loading before the first Refresh returns at once.
            Loading = Task.CompletedTask;

            Document.verticalScroller.valueChanged += _ => Track();
        }

        public TopBarScreen Chrome { get; }
        public ScrollView Document { get; }
        public ScrollView Sidebar { get; }
        public Button Drawer { get; }

        // Whether the contents are open over the document.
        public bool DrawerOpen { get { return screen.ClassListContains(DrawerClass); } }

        // The chapter the reader is in, and the section within it while the page is inside one.
        public string Current { get; private set; }
        public string CurrentSection { get; private set; }

        public IReadOnlyDictionary<string, VisualElement> Entries
        {
            get
            {
                // A fresh copy on every read; if two entries share an anchor, the later one wins
                // here.
                var copy = new Dictionary<string, VisualElement>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, VisualElement> pair in entries) copy[pair.Key] = pair.Value;
                return copy;
            }
        }

        public Label Status { get; }

        // The fetch behind the current refresh.
        public Task Loading { get; private set; }

        public LegalOutcome? Outcome { get; private set; }

        // The pictures the document is drawing, each built once per source.
        public IReadOnlyDictionary<string, Texture2D> Pictures { get { return pictures; } }

        public IReadOnlyDictionary<string, VisualElement> Anchors { get { return anchors; } }

        public Task Refresh()
        {
            CloseDrawer();
            // The task is stored before it is returned, so Loading always refers to the newest
            // fetch.
            return Loading = LoadAsync();
        }

        // Scrolls the document to the heading with that anchor. Answers false when the
        // document has no heading with that anchor.
        public bool Follow(string anchor)
        {
            VisualElement heading;
            if (anchor == null || !anchors.TryGetValue(anchor, out heading)) return false;
            Document.scrollOffset = new Vector2(0f, heading.layout.y);
            // The offset is read back after the assignment, so the value Track compares against is
            // the one the scroll view holds.
            followedAt = Document.scrollOffset.y;
            Mark(anchor);
            return true;
        }

        public bool IsOpen(string chapter)
        {
            Chapter group;
            // An unknown chapter anchor answers false.
            return chapters.TryGetValue(chapter, out group) && group.Group.ClassListContains(OpenClass);
        }

        public void Toggle(string chapter)
        {
            Chapter group;
            // Flips the chapter between open and closed; an unknown anchor does nothing.
            if (chapters.TryGetValue(chapter, out group)) group.Group.EnableInClassList(OpenClass, !group.Group.ClassListContains(OpenClass));
        }

        public void OpenDrawer()
        {
            screen.AddToClassList(DrawerClass);
            // Brings the lit section entry into view, or the chapter entry when no section is lit.
            if (CurrentSection != null || Current != null) ShowInOutline(Entry(CurrentSection ?? Current));
        }

        // Whether a drawer was open to close.
        public bool CloseDrawer()
        {
            if (!DrawerOpen) return false;
            screen.RemoveFromClassList(DrawerClass);
            return true;
        }

        // The entry being read is the last one whose heading is at or above the top edge.
        void Track()
        {
            float offset = Document.scrollOffset.y;

            // A scroll that only settles where Follow put the document keeps Follow's mark.
            if (followedAt.HasValue && Mathf.Abs(offset - followedAt.Value) < 1f) return;
            followedAt = null;
            // Before the first heading is reached the first entry counts as being read; when
            // nothing is listed, Mark clears the marks.
            string reading = entries.Count == 0 ? null : entries[0].Key;
            foreach (KeyValuePair<string, VisualElement> pair in entries)
            {
                // The one-unit slack lets a heading scrolled exactly to the top count as reached.
                // For headings at y 0, 400 and 900 with the offset at 450, the first two pass and
                // the second is read.
                if (anchors[pair.Key].layout.y <= offset + 1f) reading = pair.Key;
            }
            Mark(reading);
        }

        // Lights the entries of the chapter and section the anchor falls under, and opens
        // that chapter in the outline.
        void Mark(string anchor)
        {
            // An anchor the outline doesn't list is replaced by the listed one it belongs under.
            string listed = anchor == null ? null : Listed(anchor);
            Chapter group;
            // Resolves the chapter through within, so a section or rule anchor finds the chapter
            // it was filed under.
            Chapter chapter = listed != null && within.TryGetValue(listed, out group) ? group : null;

            Current = CurrentSection = null;
            foreach (KeyValuePair<string, Chapter> pair in chapters)
            {
                // Recovers the chapter's anchor by matching the group object.
                if (ReferenceEquals(pair.Value, chapter)) Current = pair.Key;
            }

            // A chapter anchor lights only the chapter. Any other listed anchor is the section,
            // even when it is a rule row.
            CurrentSection = listed != null && !chapters.ContainsKey(listed) ? listed : null;

            foreach (KeyValuePair<string, VisualElement> pair in entries)
            {
                // Only the chapter and section entries are lit; every other entry loses the class.
                pair.Value.EnableInClassList(EntryOnClass, pair.Key == Current || pair.Key == CurrentSection);
            }

            if (chapter != null)
            {
                // Opens the reached chapter but leaves other chapters as they were.
                chapter.Group.AddToClassList(OpenClass);
                ShowInOutline(Entry(CurrentSection ?? Current));
            }
        }

        // An anchor nothing lists falls back to the last listed one above it, or else the first.
        string Listed(string anchor)
        {
            string above = null;
            // The anchor's own heading position is what the listed headings are compared against.
            float y = anchors[anchor].layout.y;
            foreach (KeyValuePair<string, VisualElement> pair in entries)
            {
                // A listed anchor maps to itself, and the scan stops there, since later entries
                // lie below it.
                if (pair.Key == anchor) return anchor;
                // With headings at y 100 and 300, an unlisted heading at y 250 falls under the one
                // at 100.
                if (anchors[pair.Key].layout.y <= y) above = pair.Key;
            }
            // Falls back to the first entry when no listed heading is at or above the anchor, and
            // to null when nothing is listed.
            return above ?? (entries.Count == 0 ? null : entries[0].Key);
        }

        VisualElement Entry(string anchor)
        {
            foreach (KeyValuePair<string, VisualElement> pair in entries)
            {
                if (pair.Key == anchor) return pair.Value;
            }
            return null;
        }

        // The outline cannot scroll before it has been laid out.
        void ShowInOutline(VisualElement entry)
        {
            // Null entries are ignored, and before layout the viewport height is zero, so nothing
            // is scrolled then.
            if (entry != null && Sidebar.contentViewport.layout.height > 0f) Sidebar.ScrollTo(entry);
        }

        void BuildSidebar(IReadOnlyList<RulebookMarkdown.Block> blocks)
        {
            Chapter chapter = null;
            bool inSection = false;
            for (int at = 0; at < blocks.Count; at++)
            {
                RulebookMarkdown.Block block = blocks[at];
                if (block.Kind == RulebookMarkdown.Kind.Heading && block.Level == 2)
                {
                    inSection = false;
                    // A contents list sets chapter to null, so the blocks under it are skipped
                    // until the next level-2 heading.
                    chapter = Contents(blocks, at) ? null : NewChapter(block);
                    continue;
                }

                if (chapter == null) continue;
                if (block.Kind == RulebookMarkdown.Kind.Heading && block.Level == 3)
                {
                    inSection = true;
                    string plain = RulebookMarkdown.Plain(block.Text);
                    // Splits a section number from its name: "3.2 Movement" and "3.2a Moving" give
                    // "3.2" and "3.2a" plus the name, while a heading without a dotted number
                    // keeps its whole text as the name with no number.
                    Match numbered = Sectioned.Match(plain);
                    Row(chapter, block.Anchor, numbered.Success ? numbered.Groups[1].Value : null,
                        numbered.Success ? numbered.Groups[2].Value : plain, 1);
                }
                else if (block.Kind == RulebookMarkdown.Kind.Paragraph && block.RuleTitle != null)
                {
                    // A rule paragraph sits one level deeper after a section heading in the same
                    // chapter, and at the section level directly under a chapter heading.
                    Row(chapter, block.Anchor, block.Rule, RulebookMarkdown.Plain(block.RuleTitle), inSection ? 2 : 1);
                }
            }

            // A chapter that ended up with no sections opens onto nothing, so its toggle
            // loses the chevron and stops taking presses.
            foreach (KeyValuePair<string, Chapter> pair in chapters)
            {
                // The closure captures this chapter's anchor, so each toggle opens its own
                // chapter.
                var anchor = pair.Key;
                if (pair.Value.Sections.childCount > 0)
                {
                    pair.Value.Toggle.AddManipulator(new Clickable(() => Toggle(anchor)));
                    TouchTargets.Pressable(pair.Value.Toggle);
                }
                else
                {
                    pair.Value.Toggle.AddToClassList("rulebook__toggle--none");
                    pair.Value.Toggle.pickingMode = PickingMode.Ignore;
                }
            }

            // Starts with the first entry lit and its chapter open, or with no marks when the
            // outline is empty.
            Mark(entries.Count == 0 ? null : entries[0].Key);
        }

        // A level-2 heading followed only by rules and lists of whole links is a contents
        // list rather than a chapter.
        static bool Contents(IReadOnlyList<RulebookMarkdown.Block> blocks, int at)
        {
            bool linked = false;
            for (int next = at + 1; next < blocks.Count; next++)
            {
                RulebookMarkdown.Block block = blocks[next];
                // The scan ends at the next chapter-level heading; a level-3 heading is neither a
                // rule nor a list, so it makes the heading a chapter.
                if (block.Kind == RulebookMarkdown.Kind.Heading && block.Level <= 2) break;
                if (block.Kind == RulebookMarkdown.Kind.Rule) continue;
                if (block.Kind != RulebookMarkdown.Kind.List) return false;
                foreach (RulebookMarkdown.Item item in block.Items)
                {
                    string whole;
                    // One item that isn't a single whole link makes this a chapter.
                    if (!RulebookMarkdown.WholeLink(item.Text, out whole)) return false;
                }
                linked = true;
            }
            // A level-2 heading with nothing under it is a chapter, since at least one list is
            // required.
            return linked;
        }

        Chapter NewChapter(RulebookMarkdown.Block heading)
        {
            string anchor = heading.Anchor;
            string plain = RulebookMarkdown.Plain(heading.Text);
            // "1. Setup" splits into number "1" and name "Setup"; other text becomes the name with
            // no number.
            Match numbered = Numbered.Match(plain);

            var group = new VisualElement();
            group.AddToClassList("rulebook__chapter");

            var head = new VisualElement();
            head.AddToClassList("rulebook__chapter-head");

            // The chevron is the toggle and the entry itself is a press too.
            var toggle = new Label("›") { name = "toggle-" + anchor };
            // Rich text is off so the chevron shows literally.
            toggle.enableRichText = false;
            var chapter = new Chapter { Group = group, Toggle = toggle };
            chapter.Toggle.AddToClassList("t-display");
            chapter.Toggle.AddToClassList("rulebook__toggle");
            head.Add(chapter.Toggle);
            var entry = Go(anchor, numbered.Success ? numbered.Groups[1].Value : null,
                numbered.Success ? numbered.Groups[2].Value : plain, "rulebook__entry--chapter");
            head.Add(entry);
            group.Add(head);

            chapter.Sections = new VisualElement();
            chapter.Sections.AddToClassList("rulebook__sections");
            group.Add(chapter.Sections);
            Sidebar.Add(group);

            chapters[anchor] = chapter;
            // The chapter is filed under its own anchor too, so Mark finds it when the chapter
            // heading itself is read.
            within[anchor] = chapter;
            entries.Add(new KeyValuePair<string, VisualElement>(anchor, entry));
            return chapter;
        }

        void Row(Chapter chapter, string anchor, string number, string name, int depth)
        {
            // The depth becomes a modifier class, so the stylesheet can indent depth-2 rules under
            // depth-1 rows.
            var entry = Go(anchor, number, name, "rulebook__entry--depth-" + depth);
            chapter.Sections.Add(entry);
            // Filed under the chapter it was built in, so Mark can open that chapter when this
            // entry is read.
            within[anchor] = chapter;
            entries.Add(new KeyValuePair<string, VisualElement>(anchor, entry));
        }

        VisualElement Go(string anchor, string number, string name, string kind)
        {
            var entry = new VisualElement { name = "to-" + anchor };
            entry.AddToClassList(EntryClass);
            entry.AddToClassList(kind);

            // Both labels ignore picking so a press anywhere on the entry reaches the entry's own
            // Clickable, and rich text is off so heading text shows as written.
            var numeral = new Label(number ?? string.Empty) { pickingMode = PickingMode.Ignore };
            numeral.enableRichText = false;
            numeral.AddToClassList("t-numeral");
            numeral.AddToClassList("rulebook__entry-number");
            entry.Add(numeral);

            var label = new Label(name) { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList("t-body");
            label.AddToClassList("rulebook__entry-name");
            entry.Add(label);

            // Following the anchor and then closing the drawer leaves the document visible at the
            // heading.
            entry.AddManipulator(new Clickable(() => { Follow(anchor); CloseDrawer(); }));
            TouchTargets.Pressable(entry);
            return entry;
        }

        Button ContentsButton()
        {
            var button = new Button { name = "contents" };
            button.AddToClassList("btn");
            button.AddToClassList("btn--glass");
            button.AddToClassList("rulebook__drawer-button");

            // The edge and surface plates are decoration that ignores picking, so presses on them
            // reach the button.
            var edge = new VisualElement { pickingMode = PickingMode.Ignore };
            edge.AddToClassList("plate");
            edge.AddToClassList("plate--glass-edge");
            button.Add(edge);
            var surface = new VisualElement { pickingMode = PickingMode.Ignore };
            surface.AddToClassList("plate");
            surface.AddToClassList("plate--glass");
            surface.AddToClassList("plate--inset-1");
            button.Add(surface);

            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList("btn__label");
            label.AddToClassList("t-display");
            MenuWords.Put(label, ContentsWord);
            button.Add(label);
            return button;
        }

        static readonly Regex Numbered = new Regex(@"^(\d+)\.\s+(.*)$");
        static readonly Regex Sectioned = new Regex(@"^(\d+(?:\.\d+)+[a-z]?)\s+(.*)$");

        async Task LoadAsync()
        {
            // The loading word appears only when nothing is built; a refresh over a shown document
            // keeps it visible during the fetch.
            if (built == null) Say(() => MenuWords.Say(LoadingWord));

            RulebookAnswer answer = await session.RulebookAsync();
            Outcome = answer.Outcome;
            switch (answer.Outcome)
            {
                case LegalOutcome.Published:
                    // Returns before Clear, so a published document stays built.
                    Show(answer.Markdown);
                    return;
                case LegalOutcome.NotPublished:
                    Say(() => MenuWords.Say("This document hasn't been published on the web server this client is pointed at."));
                    break;
                case LegalOutcome.Unreachable:
                    Say(() => MenuWords.Format("The web server at {0} didn't answer. Check that it is running, and the address under Settings.", session.WebServer));
                    break;
                default:
                    Say(() => MenuWords.Say("The web server answered something this client can't read. Try again, or check the address under Settings."));
                    break;
            }
            // Every unpublished or failed outcome also drops any earlier document, so the next
            // success rebuilds from scratch.
            Clear();
        }

        void Show(string markdown)
        {
            Status.style.display = DisplayStyle.None;
            Document.style.display = DisplayStyle.Flex;
            Sidebar.style.display = DisplayStyle.Flex;
            Drawer.SetEnabled(true);

            // The same markdown as the built one keeps the document, outline, marks and scroll
            // position as they are.
            if (markdown == built) return;
            Clear();

            IReadOnlyList<RulebookMarkdown.Block> blocks = RulebookMarkdown.Parse(markdown);
            RulebookMarkdown.Build(blocks, Document.contentContainer, anchors, target =>
            {
                // An internal link follows its heading; an absolute http or https address
                // opens in the browser.
                Uri web;
                // Follow is tried first, so a target naming a heading never reaches the browser;
                // targets that are neither a heading nor an http or https address do nothing.
                if (!Follow(target) && Uri.TryCreate(target, UriKind.Absolute, out web)
                    && (web.Scheme == Uri.UriSchemeHttps || web.Scheme == Uri.UriSchemeHttp))
                {
                    Application.OpenURL(web.AbsoluteUri);
                }
            }, Picture);
            BuildSidebar(blocks);
            // Recorded only after a complete build, so a matching built always means a built
            // document.
            built = markdown;
            // A new document starts at its top.
            Document.scrollOffset = Vector2.zero;
        }

        // Each source is built once and kept until the document is cleared.
        Texture2D Picture(string source)
        {
            Texture2D cached;
            if (pictures.TryGetValue(source, out cached)) return cached;
            Texture2D picture = RulebookMarkdown.Picture(source);
            // Only successful builds are cached, so a source that gave null is tried again on its
            // next use.
            if (picture != null) pictures[source] = picture;
            return picture;
        }

        void Clear()
        {
            Document.Clear();
            foreach (Texture2D picture in pictures.Values)
            {
                // Each cached texture is unloaded before its reference is dropped.
                Resources.UnloadAsset(picture);
            }
            pictures.Clear();
            anchors.Clear();
            Sidebar.Clear();
            entries.Clear();
            chapters.Clear();
            within.Clear();
            Current = null;
            CurrentSection = null;
            followedAt = null;
            // Resetting built makes the next Show rebuild even for the same markdown.
            built = null;
        }

        void Say(Func<string> words)
        {
            MenuWords.Put(Status, words);
            Status.style.display = DisplayStyle.Flex;
            Document.style.display = DisplayStyle.None;
            Sidebar.style.display = DisplayStyle.None;
            CloseDrawer();
            // The drawer is closed and its button disabled while there is no outline to show.
            Drawer.SetEnabled(false);
        }

        static T Required<T>(VisualElement root, string name) where T : VisualElement
        {
            T element = root.Q<T>(name);
            // The message names the layout file and the missing element, so a layout change that
            // drops one fails at construction.
            if (element == null) throw new InvalidOperationException("screens/Rulebook.uxml has no " + typeof(T).Name + " named '" + name + "'");
            return element;
        }

        sealed class Chapter
        {
            /// <summary>
            /// Holds the head row and the sections container; OpenClass on it decides whether the
            /// sections show.
            /// </summary>
            internal VisualElement Group;
            internal VisualElement Toggle;
            /// <summary>
            /// Holds the section and rule rows; when it is empty after a build, the toggle is
            /// switched off.
            /// </summary>
            internal VisualElement Sections;
        }
    }
}
