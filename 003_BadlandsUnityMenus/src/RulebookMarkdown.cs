using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace Badlands.Unity.Menus
{
    // reads the subset of markdown the rulebook sources are written in and builds the elements the
    // rulebook draws: headings, paragraphs, bulleted and ordered lists, pipe tables, rules, images,
    // and the emphasis and links inside those. anchors come from the headings and the rule numbers;
    // what a link does is handed to the caller. a block or mark the reader does not know comes
    // through as the text it was written in.
    public static class RulebookMarkdown
    {
        public enum Kind { Heading, Paragraph, List, Table, Rule, Image }

        public const string HeadingClass = "rulebook__heading";
        public const string ParagraphClass = "rulebook__p";

        public const string MastheadClass = "rulebook__masthead";
        public const string RuleClass = "rulebook__rule";
        public const string LinkedClass = "rulebook__linked";
        // the logo drawn in the masthead of a level-one heading
        public const string LogoResource = "Menus/images/Simple Logo Alt";

        public const string ListClass = "rulebook__list";
        public const string ItemClass = "rulebook__item";
        public const string LinkItemClass = "rulebook__item--link";
        public const string MarkerClass = "rulebook__marker";
        public const string ItemBodyClass = "rulebook__item-body";

        public const string TableClass = "rulebook__table";
        public const string RowClass = "rulebook__row";
        public const string HeadRowClass = RowClass + "--head";
        public const string StripedRowClass = RowClass + "--striped";
        public const string CellClass = "rulebook__cell";
        public const string IconCellClass = CellClass + "--icon";
        public const string CellWordsClass = CellClass + "-words";
        public const string IconClass = "rulebook__icon";
        public const float IconHeight = 28f;

        public const string FigureClass = "rulebook__figure";
        public const string ImageClass = "rulebook__image";
        public const string FigureRowClass = FigureClass + "-row";
        public const string FigureUnderClass = FigureClass + "-under";
        public const string KeyClass = "rulebook__key";
        public const string GalleryClass = "rulebook__gallery";

        public const string TabsClass = "rulebook__tabs";
        public const string TabClass = "rulebook__tab";

        public const string PagerClass = "rulebook__pager";
        public const string PageTurnClass = "rulebook__page-turn";
        public const string PageCountClass = "rulebook__page-count";

        // an image the text names under this folder is loaded from Resources under the other
        public const string PictureFolder = "rulebook/";
        public const string PictureResources = "Rulebook/";

        // a list written with a dash, asterisk or plus draws this bullet
        public const string Bullet = "\u2022";

        // a paragraph opening with a bold rule number, optionally followed by its title
        static readonly Regex RuleOpening = new Regex(@"^\*\*(\d+(?:\.\d+)+[a-z]?)(?:[ \t]+([^*]*?))?\*\*");

        // a paragraph that is nothing but an image: the caption and the picture's path
        static readonly Regex ImageOnly = new Regex(@"^!\[([^\]\n]*)\]\(\s*([^)\s]+)\s*\)$");

        // an image at the start of a table cell
        static readonly Regex LeadingImage = new Regex(@"^\s*!\[[^\]\n]*\]\(\s*([^)\s]+)\s*\)");

        static readonly Regex HeadingLine = new Regex(@"^ {0,3}(#{1,6})[ \t]+(.*?)[ \t#]*$");

        // a rule is its own line of three or more dashes, asterisks or underscores
        static readonly Regex RuleLine =
            new Regex(@"^ {0,3}([-*_])([ \t]*\1){2,}[ \t]*$");

        // a list item: its indent, its marker (a dash, asterisk or plus, or a numeral and its full
        // stop or parenthesis), and its words
        static readonly Regex MarkerLine =
            new Regex(@"^( *)([-*+]|\d{1,9}[.)])[ \t]+(.*)$");

        // the line of dashes under a table's header row
        static readonly Regex TableSeparator =
            new Regex(@"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)*\|?\s*$");

        public sealed class Item
        {
            internal Item(string marker, string text)
            {
                Marker = marker;
                Text = text;
            }

            public string Marker { get; }
            public string Text { get; internal set; }
            public List<Block> Children { get; } = new List<Block>();
        }

        public sealed class Block
        {
            internal Block(Kind kind)
            {
                Kind = kind;
            }

            public Kind Kind { get; }
            public int Level { get; internal set; }
            public string Text { get; internal set; }

            // an image's path as the text writes it
            public string Source { get; internal set; }

            // the name a link or the index moves to this block by
            public string Anchor { get; internal set; }
            public string Rule { get; internal set; }
            public string RuleTitle { get; internal set; }
            public bool Ordered { get; internal set; }
            public List<Item> Items { get; } = new List<Item>();
            public string[] Header { get; internal set; }
            public List<string[]> Rows { get; } = new List<string[]>();
        }

        // the text into its blocks; headings and numbered rules get unique anchors
        public static IReadOnlyList<Block> Parse(string markdown)
        {
            if (markdown == null) throw new ArgumentNullException("markdown");
            // CR LF pairs are folded first so a lone CR left over from them never splits a line
            // twice; every later pattern then sees bare lines with no line ending.
            var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var blocks = new List<Block>();
            // one table for headings and rule numbers together, so a heading whose slug equals a
            // rule anchor such as "rule-1-2" is numbered apart from it.
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            int at = 0;
            while (at < lines.Length)
            {
                string line = lines[at];
                if (Blank(line))
                {
                    at++;
                    continue;
                }

                var heading = HeadingLine.Match(line);
                if (heading.Success)
                {
                    string text = heading.Groups[2].Value;
                    blocks.Add(new Block(Kind.Heading) {
                        Level = heading.Groups[1].Value.Length,
                        Text = text,
                        Anchor = Unique(Slug(Plain(text)), seen)
                    });
                    at++;
                    continue;
                }

                if (RuleLine.IsMatch(line))
                {
                    blocks.Add(new Block(Kind.Rule));
                    at++;
                    continue;
                }

                // a table is tried before a list, so a header row and its dash line are never read
                // as a list or a rule.
                if (TableStarts(lines, at))
                {
                    blocks.Add(Table(lines, ref at));
                    continue;
                }

                var marker = MarkerLine.Match(line);
                // a marker indented four or more spaces does not open a list here and falls
                // through to a paragraph.
                if (marker.Success && marker.Groups[1].Value.Length <= 3)
                {
                    blocks.Add(List(lines, ref at, marker.Groups[1].Value.Length));
                    continue;
                }

                // anything else is a paragraph: its lines, run on, until a line that interrupts;
                // a paragraph that is only an image is an image block
                var joined = new StringBuilder(line.Trim());
                at++;
                // a later line joins the paragraph only while it is not blank and begins nothing
                // of its own; a numbered item other than one does not interrupt, so "2." inside a
                // paragraph runs on as its words.
                while (at < lines.Length && !Blank(lines[at]) && !Interrupts(lines, at))
                {
                    joined.Append(' ').Append(lines[at].Trim());
                    at++;
                }
                // the test runs on the joined words, so an image written across lines still
                // counts, joined by single spaces.
                var image = ImageOnly.Match(joined.ToString());
                if (image.Success)
                {
                    blocks.Add(new Block(Kind.Image) {
                        Text = image.Groups[1].Value,
                        Source = image.Groups[2].Value
                    });
                    continue;
                }
                var paragraph = new Block(Kind.Paragraph) { Text = joined.ToString() };
                // only a bold run of at least two dotted numbers counts as a rule: "**3.1a
                // Movement.**" gives rule "3.1a", anchor "rule-3-1a" and title "Movement"; "**3**"
                // gives none.
                var rule = RuleOpening.Match(paragraph.Text);
                if (rule.Success)
                {
                    paragraph.Rule = rule.Groups[1].Value;
                    paragraph.Anchor = Unique("rule-" + paragraph.Rule.Replace('.', '-'), seen);
                    // a trailing full stop or colon is dropped from the title, and a title left
                    // empty becomes null rather than an empty string.
                    string title = rule.Groups[2].Value.Trim().TrimEnd('.', ':').Trim();
                    paragraph.RuleTitle = title.Length == 0 ? null : title;
                }
                blocks.Add(paragraph);
            }
            return blocks;
        }

        // a line's markup turned into the label's rich text; a link becomes an underlined link tag
        public static string Rich(string markdown)
        {
            if (markdown == null) throw new ArgumentNullException("markdown");
            var rich = new StringBuilder(markdown.Length + 16);
            bool bold = false;
            bool italic = false;
            for (int at = 0; at < markdown.Length; at++)
            {
                char c = markdown[at];

                // a backslash in front of punctuation stands for the punctuation, which then is not
                // the markup it would have been
                if (c == '\\' && Escapes(markdown, at))
                {
                    Literal(rich, markdown[at + 1]);
                    at++;
                    continue;
                }

                // a double asterisk that may not open bold falls through to the single asterisk
                // test, which may still open an italic at the first of the two.
                if (c == '*' && at + 1 < markdown.Length && markdown[at + 1] == '*')
                {
                    if (bold || Opens(markdown, at, 2))
                    {
                        rich.Append(bold ? "</b>" : "<b>");
                        bold = !bold;
                        at++;
                        continue;
                    }
                }

                if (c == '*')
                {
                    // an italic closes on any asterisk after something other than white space, and
                    // opens only where Opens allows.
                    bool closes = italic ? Closes(markdown, at) : Opens(markdown, at, 1);
                    if (closes)
                    {
                        rich.Append(italic ? "</i>" : "<i>");
                        italic = !italic;
                        continue;
                    }
                }

                // an inline image is tested before a link, so its bracket is not taken for a
                // link's words.
                if (c == '!' && at + 1 < markdown.Length && markdown[at + 1] == '[' &&
                    LinkAt(markdown, at + 1, out string image, out string picture, out int endImage))
                {
                    // an inline image draws as its words
                    rich.Append(Rich(image));
                    at = endImage;
                    continue;
                }

                if (c == '[' && LinkAt(markdown, at, out string words, out string link, out int end))
                {
                    // quotes are removed from the target so it cannot end the link tag's quoted
                    // value early.
                    rich.Append("<link=\"").Append(link.Replace("\"", string.Empty))
                        .Append("\"><u>").Append(Rich(words)).Append("</u></link>");
                    at = end;
                    continue;
                }

                Literal(rich, c);
            }

            // emphasis left open at the end of the text is closed, bold last since it was the
            // outer one when both are open.
            if (italic) rich.Append("</i>");
            if (bold) rich.Append("</b>");
            return rich.ToString();
        }

        // the words as they read, their marks taken away
        public static string Plain(string markdown)
        {
            if (markdown == null) throw new ArgumentNullException("markdown");
            var plain = new StringBuilder(markdown.Length);
            for (int at = 0; at < markdown.Length; at++)
            {
                char c = markdown[at];
                if (c == '\\' && Escapes(markdown, at))
                {
                    plain.Append(markdown[at + 1]);
                    at++;
                }
                else if (c == '!' && at + 1 < markdown.Length && markdown[at + 1] == '[' &&
                         LinkAt(markdown, at + 1, out string image, out _, out int imageEnd))
                {
                    plain.Append(Plain(image));
                    at = imageEnd;
                }
                else if (c == '[' && LinkAt(markdown, at, out string words, out _, out int end))
                {
                    plain.Append(Plain(words));
                    at = end;
                }
                else if (c != '*')
                {
                    plain.Append(c);
                }
            }
            return plain.ToString();
        }

        // the anchor of a heading: lower case, spaces become dashes, letters, digits, dashes and
        // underscores are kept and everything else is let go
        public static string Slug(string plain)
        {
            var slug = new StringBuilder(plain.Length);
            string lowered = plain.Trim().ToLowerInvariant();
            for (int at = 0; at < lowered.Length; at++)
            {
                char c = lowered[at];
                // letters and digits of any script are kept; a run of spaces becomes a run of
                // dashes, so "A  B" gives "a--b".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') slug.Append(c);
                else if (c == ' ') slug.Append('-');
            }
            return slug.ToString();
        }

        // the blocks into the elements the page draws, with pictures loaded from Resources
        public static void Build(IEnumerable<Block> blocks, VisualElement into,
            IDictionary<string, VisualElement> anchors, Action<string> follow)
        {
            Build(blocks, into, anchors, follow, Picture);
        }

        // the texture for an image path under the rulebook folder, or null
        public static Texture2D Picture(string source)
        {
            var name = PictureName(source);
            return name == null ? null : Resources.Load<Texture2D>(PictureResources + name);
        }

        // the file name of a png directly under the rulebook folder, or null for any other path
        public static string PictureName(string source)
        {
            // only an ordinal match on the folder prefix and a lower case ".png" ending qualifies.
            if (source == null || !source.StartsWith(PictureFolder, StringComparison.Ordinal) ||
                !source.EndsWith(".png", StringComparison.Ordinal))
                return null;
            var name = source.Substring(PictureFolder.Length,
                source.Length - PictureFolder.Length - ".png".Length);
            // the name must be non-empty with no slash and no dot, so "rulebook/a/b.png" and
            // "rulebook/x.y.png" give null; "rulebook/map.png" gives "map".
            return name.Length != 0 && name.IndexOf('/') < 0 && name.IndexOf('.') < 0 ? name : null;
        }

        public static void Build(IEnumerable<Block> blocks, VisualElement into,
            IDictionary<string, VisualElement> anchors, Action<string> follow,
            Func<string, Texture2D> pictures)
        {
            // the blocks are copied to a list because a figure and its gallery look ahead by
            // index.
            var file = new List<Block>(blocks);

            // each picture is asked for once
            if (pictures != null)
            {
                var source = pictures;
                var asked = new Dictionary<string, Texture2D>();
                // the cache wraps the caller's loader, so a picture used by several figures and
                // table cells is asked for once per Build; a null answer is cached too.
                pictures = name =>
                {
                    if (!asked.TryGetValue(name, out Texture2D picture))
                    {
                        picture = source(name);
                        asked[name] = picture;
                    }
                    return picture;
                };
            }

            for (int at = 0; at < file.Count; at++)
            {
                // figures that follow one another are set together in a gallery
                var figure = Figure(file, ref at, follow, pictures);
                if (figure != null)
                {
                    var figures = new List<RulebookFigure> { figure };
                    int following = at + 1;
                    RulebookFigure next;
                    // Figure moves the index past an image's key list as well, so "at" is set only
                    // once a figure is found and nothing is skipped when the run ends.
                    while ((next = Figure(file, ref following, follow, pictures)) != null)
                    {
                        figures.Add(next);
                        at = following;
                        following = at + 1;
                    }
                    into.Add(figures.Count == 1 ? (VisualElement)figure : new RulebookGallery(figures));
                    continue;
                }

                var block = file[at];
                var element = Built(block, follow, pictures);
                into.Add(element);
                // a figure or gallery never records an anchor; of blocks sharing an anchor already
                // in the map, the first added wins.
                if (block.Anchor != null && !anchors.ContainsKey(block.Anchor))
                    anchors[block.Anchor] = element;
            }
        }

        // an image whose picture is found; an ordered list right after it is its key, split into
        // two halves drawn beside the picture
        static RulebookFigure Figure(List<Block> blocks, ref int at, Action<string> follow,
            Func<string, Texture2D> pictures)
        {
            if (at >= blocks.Count || blocks[at].Kind != Kind.Image) return null;
            var picture = pictures?.Invoke(blocks[at].Source);
            if (picture == null) return null;
            // only an ordered list straight after the image becomes its key; an unordered one
            // stays a list of its own.
            Block lines = at + 1 < blocks.Count && blocks[at + 1].Kind == Kind.List && blocks[at + 1].Ordered
                ? blocks[at + 1] : null;
            var caption = Plain(blocks[at].Text);
            if (lines == null) return new RulebookFigure(picture, caption);
            at++;
            // the first half takes the odd item: seven items split four and three, one item gives
            // a single half and null.
            int half = (lines.Items.Count + 1) / 2;
            var items = new List<Item>(lines.Items);
            return new RulebookFigure(picture, caption, List(lines, items.GetRange(0, half), follow),
                half < items.Count ? List(lines, items.GetRange(half, items.Count - half), follow) : null);
        }

        static VisualElement Built(Block block, Action<string> follow, Func<string, Texture2D> pictures)
        {
            switch (block.Kind)
            {
                // an image whose picture is missing draws as its words
                case Kind.Image:
                    var picture = pictures?.Invoke(block.Source);
                    return picture == null ? Words(block.Text, follow, "t-body", ParagraphClass)
                        : new RulebookFigure(picture, Plain(block.Text));
                case Kind.Heading: return Heading(block, follow);
                case Kind.List: return List(block, follow);
                case Kind.Table: return Table(block, follow, pictures);
                case Kind.Rule:
                    var line = new VisualElement { pickingMode = PickingMode.Ignore };
                    line.AddToClassList(RuleClass);
                    return line;
                default:
                    return Words(block.Text, follow, "t-body", ParagraphClass);
            }
        }

        static VisualElement Heading(Block block, Action<string> follow)
        {
            // a level-one heading is the masthead
            if (block.Level == 1)
                return Masthead(block);

            var heading = new VisualElement { name = "h-" + block.Anchor };
            heading.AddToClassList(HeadingClass);
            // the level class runs to six, while the label's class stops at three, so levels three
            // to six share "rulebook__h3".
            heading.AddToClassList(HeadingClass + "--" + block.Level);
            heading.Add(Words(block.Text, follow, "t-display", "rulebook__h" + Math.Min(block.Level, 3)));

            // a level-two heading carries a rule beneath it
            if (block.Level == 2)
            {
                var rule = new VisualElement { pickingMode = PickingMode.Ignore };
                rule.AddToClassList("rule");
                rule.AddToClassList("rule--panel");
                heading.Add(rule);
            }

            return heading;
        }

        static VisualElement Masthead(Block block)
        {
            var masthead = new VisualElement { name = "h-" + block.Anchor,
                pickingMode = PickingMode.Ignore };
            masthead.AddToClassList(HeadingClass);
            masthead.AddToClassList(MastheadClass);

            var logo = new VisualElement { name = "masthead-logo", pickingMode = PickingMode.Ignore };
            logo.AddToClassList(MastheadClass + "-logo");
            var vector = Resources.Load<VectorImage>(LogoResource);
            if (vector == null) Debug.LogError("the rulebook's logo is not at Resources/" + LogoResource);
            else logo.style.backgroundImage = new StyleBackground(Background.FromVectorImage(vector));
            masthead.Add(logo);

            var title = new Label { name = "masthead-word", pickingMode = PickingMode.Ignore };
            title.AddToClassList("t-display");
            title.AddToClassList(MastheadClass + "-word");
            // the masthead shows that word, not the heading's own text.
            MenuWords.Put(title, "RULEBOOK");
            masthead.Add(title);
            return masthead;
        }

        static VisualElement List(Block block, Action<string> follow)
        {
            return List(block, block.Items, follow);
        }

        static VisualElement List(Block block, IEnumerable<Item> items, Action<string> follow)
        {
            var list = new VisualElement();
            list.AddToClassList(ListClass);
            list.AddToClassList(block.Ordered ? ListClass + "--ordered" : ListClass + "--bullets");

            foreach (Item item in items)
            {
                var row = new VisualElement();
                row.AddToClassList(ItemClass);
                // the item row is marked as a link only when its words are one link and nothing
                // else.
                row.EnableInClassList(LinkItemClass, WholeLink(item.Text, out _));

                // any unordered marker draws the same bullet; an ordered one draws its numeral
                var mark = new Label(item.Marker == "-" || item.Marker == "*" || item.Marker == "+"
                    ? Bullet : item.Marker) { pickingMode = PickingMode.Ignore };
                // rich text is off so a numeral marker such as "1)" draws as written.
                mark.enableRichText = false;
                mark.AddToClassList("t-body");
                mark.AddToClassList(MarkerClass);
                row.Add(mark);
                var body = new VisualElement();
                body.AddToClassList(ItemBodyClass);

                body.Add(Words(item.Text, follow, "t-body", ParagraphClass));

                // nested lists under the item's words
                foreach (Block child in item.Children)
                    body.Add(List(child, follow));
                row.Add(body);
                list.Add(row);
            }
            return list;
        }

        // the images a cell opens with, added to sources, and the words after them
        public static string CellIcons(string cell, List<string> sources)
        {
            var rest = cell ?? string.Empty;
            Match image;
            while ((image = LeadingImage.Match(rest)).Success)
            {
                sources?.Add(image.Groups[1].Value);
                rest = rest.Substring(image.Length);
            }
            return rest.TrimStart();
        }

        static VisualElement Table(Block block, Action<string> follow, Func<string, Texture2D> pictures)
        {
            int columns = block.Header.Length;
            var weights = new float[columns];
            for (int column = 0; column < columns; column++)
            {
                // width counts plain characters of the header and of each cell without its leading
                // images; a row shorter than the header adds nothing.
                int widest = Plain(block.Header[column]).Length;
                foreach (string[] row in block.Rows)
                    if (column < row.Length)
                        widest = Math.Max(widest, Plain(CellIcons(row[column], null)).Length);

                // a column's share of the width grows with the square root of its longest text
                weights[column] = Math.Max(4, (float)Math.Sqrt(widest));
            }
            // the icon slot is wide enough for the widest icon at the icon height
            float band = IconHeight;
            foreach (string[] row in block.Rows)
                foreach (string cell in row)
                {
                    var sources = new List<string>();
                    CellIcons(cell, sources);
                    foreach (var source in sources)
                    {
                        var image = pictures?.Invoke(source);
                        if (image != null && image.height > 0)
                            band = Math.Max(band, IconHeight * image.width / image.height);
                    }
                }

            var table = new VisualElement();
            table.AddToClassList(TableClass);
            table.Add(Row(block.Header, weights, band, follow, pictures, true, false));
            for (int at = 0; at < block.Rows.Count; at++)
                table.Add(Row(block.Rows[at], weights, band, follow, pictures, false, at % 2 == 1));
            return table;
        }

        static VisualElement Row(string[] cells, float[] weights, float slot,
            Action<string> follow, Func<string, Texture2D> pictures, bool head, bool striped)
        {
            var row = new VisualElement();
            row.AddToClassList(RowClass);
            row.EnableInClassList(HeadRowClass, head);
            row.EnableInClassList(StripedRowClass, striped);
            for (int column = 0; column < weights.Length; column++)
            {
                // a row shorter than the header gets empty cells, and cells beyond the header's
                // count are not drawn.
                string source = column < cells.Length ? cells[column] : string.Empty;

                var sources = new List<string>();
                string words = CellIcons(source, sources);
                var glyphs = new List<Texture2D>();
                foreach (var reference in sources)
                {
                    Texture2D mark = pictures?.Invoke(reference);
                    if (mark != null) glyphs.Add(mark);
                }

                // a cell whose icons all fail to load is drawn as words only, with the image
                // markup already taken off.
                if (glyphs.Count == 0)
                {
                    var cell = Words(words, follow, head ? "t-display" : "t-body", CellClass);
                    cell.style.flexGrow = weights[column];
                    row.Add(cell);
                    continue;
                }
                var place = new VisualElement { pickingMode = PickingMode.Ignore };
                place.AddToClassList(CellClass);
                place.AddToClassList(IconCellClass);
                place.style.flexGrow = weights[column];

                // each icon at the icon height in a slot of the table's icon width
                foreach (var glyph in glyphs)
                {
                    var image = new Image { image = glyph, scaleMode = ScaleMode.ScaleToFit,
                        pickingMode = PickingMode.Ignore };
                    image.AddToClassList(IconClass);
                    image.style.height = IconHeight;
                    image.style.width = slot;
                    place.Add(image);
                }

                // the words beside the icons
                place.Add(Words(words, follow, head ? "t-display" : "t-body", CellWordsClass));
                row.Add(place);
            }
            return row;
        }

        // a label of the markup's rich text; a label that is one link follows it when clicked,
        // one with links inside follows the link tag that is pressed
        static Label Words(string markdown, Action<string> follow, string face, string kind)
        {
            var label = new Label(Rich(markdown));
            label.enableRichText = true;
            label.AddToClassList(face);
            label.AddToClassList(kind);
            if (WholeLink(markdown, out string target))
            {
                label.AddToClassList(LinkedClass);
                // a whole link is clickable over the label's full width and becomes a touch
                // target; a label with links inside reacts only where a link tag is pressed.
                label.AddManipulator(new Clickable(() => follow?.Invoke(target)));

                TouchTargets.Pressable(label);
            }
            else if (HasLink(markdown))
            {
                label.AddToClassList(LinkedClass);
                label.RegisterCallback<PointerUpLinkTagEvent>(pressed => follow?.Invoke(pressed.linkID));
            }
            else
            {
                // a label with no link lets the pointer through to what lies beneath.
                label.pickingMode = PickingMode.Ignore;
            }
            return label;
        }

        // whether the markup carries a link anywhere among its words
        static bool HasLink(string markdown)
        {
            // a bracket right after an exclamation mark opens an image, not a link, and is passed
            // over.
            for (int at = markdown.IndexOf('['); at >= 0; at = markdown.IndexOf('[', at + 1))
                if ((at == 0 || markdown[at - 1] != '!') && LinkAt(markdown, at, out _, out _, out _))
                    return true;
            return false;
        }

        // whether the markup is one link and nothing else, so its whole width can be the link
        public static bool WholeLink(string markdown, out string target)
        {
            string whole = markdown.Trim();
            target = null;
            return whole.StartsWith("[", StringComparison.Ordinal) &&
                   LinkAt(whole, 0, out _, out target, out int end) && end == whole.Length - 1;
        }

        // a list at the given indent; each item's lines run on, a marker at the same indent is the
        // next item, a marker indented further opens a nested list
        static Block List(string[] lines, ref int at, int indent)
        {
            var marker = MarkerLine.Match(lines[at]);
            // the first item's marker sets the list as ordered or not; a marker of the other kind
            // at the same indent ends it.
            var block = new Block(Kind.List) { Ordered = char.IsDigit(marker.Groups[2].Value[0]) };
            while (at < lines.Length)
            {
                var next = MarkerLine.Match(lines[at]);
                if (!next.Success || next.Groups[1].Value.Length != indent ||
                    char.IsDigit(next.Groups[2].Value[0]) != block.Ordered)
                    break;

                var item = new Item(next.Groups[2].Value, next.Groups[3].Value.Trim());
                block.Items.Add(item);
                at++;

                bool space = false;
                while (at < lines.Length)
                {
                    string text = lines[at];
                    if (Blank(text))
                    {
                        space = true;
                        at++;
                        continue;
                    }

                    int spaces = Indent(text);
                    var nested = MarkerLine.Match(text);
                    if (nested.Success)
                    {
                        // a marker at this indent or less ends the item, handing it to this list
                        // or an outer one.
                        if (spaces <= indent) break;
                        item.Children.Add(List(lines, ref at, spaces));
                        space = false;
                        continue;
                    }

                    // a line not indented further than the marker ends the item after a blank line
                    // or before a line that would interrupt a paragraph; otherwise it runs on,
                    // after a blank line with a line break.
                    if (spaces <= indent && (space || Interrupts(lines, at))) break;
                    item.Text += (space ? "\n" : " ") + text.Trim();
                    space = false;
                    at++;
                }
            }
            return block;
        }

        static Block Table(string[] lines, ref int at)
        {
            var block = new Block(Kind.Table) { Header = Cells(lines[at]) };
            // the header and the dash line under it are both passed; the dash line's alignment
            // colons are not kept.
            at += 2;
            // body rows must begin with a pipe; the first line that does not ends the table.
            while (at < lines.Length && !Blank(lines[at]) && lines[at].TrimStart().StartsWith("|", StringComparison.Ordinal))
            {
                block.Rows.Add(Cells(lines[at]));
                at++;
            }
            return block;
        }

        // a row's words between its pipes, the outer pipes taken off; an escaped pipe stays in the
        // cell's words
        static string[] Cells(string line)
        {
            string row = line.Trim();
            if (row.StartsWith("|", StringComparison.Ordinal)) row = row.Substring(1);
            // a final pipe written as an escaped pipe stays part of the last cell.
            if (row.EndsWith("|", StringComparison.Ordinal) && !row.EndsWith(@"\|", StringComparison.Ordinal))
                row = row.Substring(0, row.Length - 1);

            var cells = new List<string>();
            var cell = new StringBuilder();
            for (int at = 0; at < row.Length; at++)
            {
                if (row[at] == '\\' && at + 1 < row.Length && row[at + 1] == '|')
                {
                    cell.Append('|');
                    at++;
                    continue;
                }
                if (row[at] == '|')
                {
                    cells.Add(cell.ToString().Trim());
                    cell.Clear();
                    continue;
                }
                cell.Append(row[at]);
            }
            cells.Add(cell.ToString().Trim());
            return cells.ToArray();
        }

        static bool TableStarts(string[] lines, int at)
        {
            return lines[at].TrimStart().StartsWith("|", StringComparison.Ordinal) &&
                   at + 1 < lines.Length && lines[at + 1].Contains("-") &&
                   TableSeparator.IsMatch(lines[at + 1]);
        }

        // whether the line at the given place begins something that takes the paragraph apart
        static bool Interrupts(string[] lines, int at)
        {
            string line = lines[at];
            if (HeadingLine.IsMatch(line) || RuleLine.IsMatch(line) || TableStarts(lines, at)) return true;
            var marker = MarkerLine.Match(line);
            if (!marker.Success || marker.Groups[1].Value.Length > 3) return false;

            // a number other than one does not interrupt a paragraph
            string digit = marker.Groups[2].Value;
            // the marker's last character is its stop, so "01." counts as one and interrupts as
            // "1." does.
            return !char.IsDigit(digit[0]) || int.Parse(digit.Substring(0, digit.Length - 1),
                CultureInfo.InvariantCulture) == 1;
        }

        static bool Escapes(string text, int at)
        {
            // only punctuation or symbols are escaped; a backslash before a letter, a space or the
            // end is kept as itself.
            return at + 1 < text.Length && (char.IsPunctuation(text[at + 1]) || char.IsSymbol(text[at + 1]));
        }

        static bool Blank(string line) { return line.Trim().Length == 0; }

        static int Indent(string line)
        {
            int spaces = 0;
            while (spaces < line.Length && line[spaces] == ' ') spaces++;
            return spaces;
        }

        // the first use of a name keeps it, every later one gets the count of those before it
        static string Unique(string slug, Dictionary<string, int> seen)
        {
            if (!seen.TryGetValue(slug, out int count))
            {
                seen[slug] = 1;
                return slug;
            }
            seen[slug] = count + 1;
            // the count before this use is the suffix: "setup", "setup-1", "setup-2".
            return slug + "-" + count.ToString(CultureInfo.InvariantCulture);
        }

        // whether an emphasis may open at the asterisks: not before a space or another asterisk
        static bool Opens(string text, int at, int width)
        {
            int inside = at + width;
            if (inside >= text.Length || char.IsWhiteSpace(text[inside]) || text[inside] == '*') return false;
            string delimiter = width == 2 ? "**" : "*";
            // a second delimiter must appear after the opening one, so an asterisk with no later
            // partner stays a plain asterisk; a closing single asterisk also satisfies this for a
            // double.
            return text.IndexOf(delimiter, inside, StringComparison.Ordinal) > inside - 1;
        }

        static bool Closes(string text, int at)
        {
            return at > 0 && !char.IsWhiteSpace(text[at - 1]);
        }

        // a link's words and its target; end is the index of the closing parenthesis
        static bool LinkAt(string text, int at, out string words, out string href, out int end)
        {
            words = null;
            href = null;
            end = at;

            // the search starts after the opening bracket, so the words run to the first "](" and
            // may not contain one.
            int split = text.IndexOf("](", at + 1, StringComparison.Ordinal);
            if (split < 0) return false;
            int close = text.IndexOf(')', split + 2);
            // a link may not span a line break, and its target runs only to the first closing
            // parenthesis.
            if (close < 0 || text.IndexOf('\n', at, close - at) >= 0) return false;
            words = text.Substring(at + 1, split - at - 1);
            href = text.Substring(split + 2, close - split - 2).Trim();

            // a target written as an anchor loses its hash
            if (href.StartsWith("#", StringComparison.Ordinal))
                href = href.Substring(1);
            end = close;
            return true;
        }

        // a character the label would read as a tag is drawn as itself
        static void Literal(StringBuilder rich, char c)
        {
            // only the opening angle bracket needs wrapping; without it a closing bracket cannot
            // form a tag.
            if (c == '<') rich.Append("<noparse><</noparse>");
            else rich.Append(c);
        }
    }
}
