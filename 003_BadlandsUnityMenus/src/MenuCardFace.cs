using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using Badlands.Unity.Presentation.LiveCard;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One card face on the menu, either a catalogue tile or the profile's hero, dressed from a catalogue printing.
    /// </summary>
    public sealed class MenuCardFace
    {
        /// <summary>The handoff's tile and portrait ratio, same everywhere a face is drawn.</summary>
        public const float Aspect = 0.71428573f;

        /// <summary>The corner rounding of a printed card and of the tile that slots it, as a percentage.</summary>
        public const float CornerPercent = 5f;

        /// <summary>The tile hosting the handoff's <c>card-art</c>: it sizes, the frame dresses and the count badge stacks on it.</summary>
        public const string SlotClass = "card-slot";

        /// <summary>Applied while <see cref="MenuCardFace.Printed"/> is null, so the art well draws its solid empty ground instead of nothing.</summary>
        public const string EmptyClass = "card-slot--empty";

        /// <summary>The class marking a slot as the hero's.</summary>
        public const string HeroClass = "card-slot--hero";

        /// <summary>The face's width on the hero, against the handoff's <c>215px</c>.</summary>
        public const float HeroWidth = 215f;

        /// <summary>The size of a hero effect marker relative to its text's font size.</summary>
        private const float MarkScale = 1.1f;

        /// <summary>The attack icon, loaded with <c>Resources.Load</c>.</summary>
        public const string AtkIconResource = "Menus/icons/sword";

        /// <summary>The hit point icon, loaded with <c>Resources.Load</c>.</summary>
        public const string HpIconResource = "Menus/icons/hp";

        /// <summary>The hero's effect block, one row per effect in printed order, placed right after the rules text.</summary>
        public const string EffectsName = "rules-effects";

        /// <summary>One trigger iconography mark and its written effect.</summary>
        public const string EffectClass = "hero-effect";

        /// <summary>The trigger's own icon, square.</summary>
        public const string EffectIconClass = "hero-effect__icon";

        /// <summary>The rules written out.</summary>
        public const string EffectTextClass = "hero-effect__text";

        /// <summary>A requirement and effect's ordered parts kept together in one shared text wrap.</summary>
        private const string EffectLinesClassDoc = null;

        /// <summary>A requirement and effect's ordered parts kept together in one shared text wrap.</summary>
        public const string EffectLinesClass = "hero-effect__lines";

        /// <summary>The profile card's resource figure.</summary>
        private static readonly Color32 Gold = new Color32(255, 209, 102, 255);

        /// <summary>The resource word's ink when the printing has no resource colour of its own.</summary>
        private static readonly Color32 Ink = new Color32(246, 239, 230, 255);

        /// <summary>The attack figure and its icon.</summary>
        private static readonly Color32 InkStrong = new Color32(255, 255, 255, 255);

        /// <summary>The profile card's serial row.</summary>
        private static readonly Color32 InkFaint = new Color32(140, 127, 114, 255);
        private readonly IReadOnlyList<string> keywords;
        private readonly VisualElement slot;
        private readonly VisualElement art;
        private readonly Label countBadge;
        private readonly Label cardName, taxonomy, rulesText;
        private readonly VisualElement effectRows;
        private readonly Label resourceWord, resourceValue, resourceSuffix;
        private readonly VisualElement atkBlock;
        private readonly Label atkValue;
        private readonly VisualElement hpBlock;
        private readonly Label hpValue;
        private readonly VisualElement hpIcon;
        private readonly Label serial, artist, setCode;
        private ColourVision vision;
        private bool artGiven;
        private Texture2D givenArt;

        /// <param name="root">
        /// A tile's own tree hosts the handoff's <c>card-art</c> itself; a hero's is the whole card, which carries it somewhere in it.
        /// </param>
        public MenuCardFace(VisualElement root, CardFaceMode mode, IReadOnlyList<string> keywords)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }
            Mode = mode;
            Root = root;
            // Keywords are put in order once here and shared by every printing this face shows.
            this.keywords = PrintedFace.Ordered(keywords);
            if (mode == CardFaceMode.Tile)
            {
                slot = SlotIn(root);
                art = Leaf(slot);
                countBadge = slot.Q<Label>("count-badge");
            }
            else
            {
                cardName = Required<Label>(root, "card-name");
                slot = Required<VisualElement>(root, "card-art");
                taxonomy = Required<Label>(root, "taxonomy");
                rulesText = Required<Label>(root, "rules-text");
                slot.AddToClassList(SlotClass);
                // On a touch layout the hero keeps whatever size its stylesheet gives; elsewhere
                // it is pinned to HeroWidth, for example 215 wide and about 301 high.
                if (!Badlands.Unity.Presentation.TouchLayout.On(root))
                {
                    Size(slot, HeroWidth);
                }
                art = Leaf(slot);
                rulesText.enableRichText = true;
                effectRows = new VisualElement
                {
                    name = EffectsName,
                    pickingMode = PickingMode.Ignore,
                };
                VisualElement words = rulesText.parent;
                // The effect block is placed right after the rules text in the same parent, so it
                // reads as part of the rules.
                words.Insert(words.IndexOf(rulesText) + 1, effectRows);
                // The attack icon is not kept, because its tint never changes after it is built;
                // the hit point icon is kept so that it can be repainted for the current vision
                // mode.
                Stats(Required<VisualElement>(root, "stats"),
                    out resourceWord, out resourceValue, out resourceSuffix,
                    out atkBlock, out atkValue, out _,
                    out hpBlock, out hpValue, out hpIcon);
                SerialRow(Required<VisualElement>(root, "serial-row"), out serial, out artist, out setCode);
            }
            // Every face starts from the empty state, so the slot carries its empty class and the
            // hero's stat blocks are hidden before the first Show.
            ShowNothing();
        }

        public CardFaceMode Mode { get; }

        /// <summary>The whole document the card was built over.</summary>
        public VisualElement Root { get; }

        /// <summary>The handoff's <c>card-art</c> element, the one that actually takes the picture.</summary>
        public VisualElement Slot => slot;

        /// <summary>What the face is showing, or null when nothing is there.</summary>
        public PrintedFace Printed { get; private set; }

        /// <summary>A tile's copy count of its printing; always 0 on the hero.</summary>
        public int Count { get; private set; }

        /// <summary>The rendered card hosted on this face, or null.</summary>
        public LiveCardElement Live => Printed == null ? null : LiveCardElement.In(art);

        /// <summary>True only while a printed sprite is actually on screen.</summary>
        public bool HasArt => Printed != null && LiveCardElement.In(art).Art != null;

        /// <summary>The colour vision mode the face's resource colours are drawn for; setting it repaints the face.</summary>
        public ColourVision Vision
        {
            get => vision;
            set
            {
                vision = value;
                Paint();
            }
        }

        /// <summary>The height a <paramref name="width"/> implies, exactly the handoff's 35/25.</summary>
        public static float Height(float width)
        {
            // With an Aspect of about 0.714, a width of 215 gives a height of about 301.
            return width / Aspect;
        }

        /// <summary>Sizes a tile or a hero by width alone so the handoff's own 35/25 ratio holds at every width this build gives one.</summary>
        public static void Size(VisualElement element, float width)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            element.style.width = width;
            element.style.height = Height(width);
            // Without flexShrink 0, a crowded parent could shrink the width and break the ratio
            // that the height was worked out from.
            element.style.flexShrink = 0;
        }

        /// <summary>Paints a finished printing with no copy count.</summary>
        public void Show(CatalogueEntry printing, Finish finish)
        {
            Show(printing, 0, finish);
        }

        /// <summary>Paints a finished printing and copy count (a tile).</summary>
        public void Show(CatalogueEntry printing, int count, Finish finish)
        {
            // Clearing the given art here makes a later Show of the same printing fetch its
            // artwork again instead of reusing a texture from an earlier call.
            artGiven = false;
            givenArt = null;
            Printed = printing == null ? null : new PrintedFace(printing, keywords);
            Count = count;
            Finish = finish;
            Paint();
        }

        /// <summary>
        /// Paints a finished printing whose artwork is already in memory.
        /// <paramref name="artOnly"/> null is "no image".
        /// </summary>
        public void Show(CatalogueEntry printing, Texture2D artOnly, Finish finish)
        {
            // Given artwork counts only while there is a printing; an empty face always falls back
            // to the ordinary path.
            artGiven = printing != null;
            // A null artOnly with a printing still takes the given-art path, which draws the
            // printing with no image rather than fetching one.
            givenArt = artGiven ? artOnly : null;
            Printed = printing == null ? null : new PrintedFace(printing, keywords);
            // This overload has no count, so a tile shown this way always hides its badge.
            Count = 0;
            Finish = finish;
            Paint();
        }

        /// <summary>Paints the handoff's own empty state.</summary>
        public void ShowNothing()
        {
            artGiven = false;
            givenArt = null;
            Printed = null;
            Count = 0;
            Finish = Finish.NonFoil;
            Paint();
        }

        /// <summary>The printing's finish, <see cref="Finish.NonFoil"/> until somewhere paints a row's own.</summary>
        public Finish Finish { get; private set; }

        /// <summary>True when this face is showing <paramref name="printing"/> and in <paramref name="finish"/> already.</summary>
        public bool Shows(CatalogueEntry printing, Finish finish)
        {
            // Printings are compared by reference, so an equal but separate entry counts as a
            // different printing.
            return Printed != null && Printed.Printing == printing && Finish == finish;
        }

        /// <summary>
        /// Trades what this face and <paramref name="other"/> paint, without a fetch.
        /// Only tiles trade. Finish, counts and given artwork ride along; the rendered
        /// artwork goes with them through the renderer's own trade.
        /// </summary>
        public void Trade(MenuCardFace other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }
            // A hero's words are painted over its card and only tiles have a count badge, so a
            // mixed trade is refused outright.
            if (Mode != CardFaceMode.Tile || other.Mode != CardFaceMode.Tile)
            {
                throw new InvalidOperationException(
                    "only tiles trade their faces; a hero draws its words over its card");
            }
            // Trading a face with itself, or two empty faces, would change nothing, so both return
            // before touching the renderers.
            if (other == this || (Printed == null && other.Printed == null))
            {
                return;
            }
            // The renderers trade before the fields do, so each face's state follows the artwork
            // it now hosts instead of triggering a fresh fetch.
            LiveCardElement.In(art).Trade(LiveCardElement.In(other.art));
            PrintedFace printed = Printed;
            int count = Count;
            Finish finish = Finish;
            bool given = artGiven;
            Texture2D texture = givenArt;
            Printed = other.Printed;
            Count = other.Count;
            Finish = other.Finish;
            artGiven = other.artGiven;
            givenArt = other.givenArt;
            other.Printed = printed;
            other.Count = count;
            other.Finish = finish;
            other.artGiven = given;
            other.givenArt = texture;
            Traded();
            other.Traded();
        }

        private void Traded()
        {
            // A trade only swaps state, so the empty class and the renderer's removal are redone
            // here rather than through Paint; the renderer has already traded its own artwork.
            this.art.EnableInClassList(EmptyClass, Printed == null);
            if (Printed == null)
            {
                LiveCardElement.Out(this.art);
            }
            PaintTile();
        }

        private void Paint()
        {
            // The picture goes first so the art well's empty class and renderer match Printed
            // before any words are painted over it.
            Picture();
            if (Mode == CardFaceMode.Tile)
            {
                PaintTile();
                return;
            }
            // Tiles stop after the picture and count badge; only the hero carries the name, rules,
            // effect and stats labels, which are null on a tile.
            PaintHero();
        }

        private void Picture()
        {
            // Any background left on the art well from an earlier paint is cleared, so the
            // renderer or the empty class alone decides what shows.
            art.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            art.EnableInClassList(EmptyClass, Printed == null);
            if (Printed == null)
            {
                LiveCardElement.Out(art);
                return;
            }
            if (artGiven)
            {
                LiveCardElement.In(art).Show(Printed.Printing, givenArt, Finish);
                return;
            }
            LiveCardElement.In(art).Show(Printed.Printing, Finish);
        }

        private void Effects(PrintedFace printed)
        {
            effectRows.Clear();
            // An empty face gets an empty trigger list, so the row loop runs zero times and
            // printed is never dereferenced inside it.
            IReadOnlyList<Trigger> effects = printed == null ? new Trigger[0] : printed.EffectTriggers;
            // The plain rules text stays visible when there are no effect rows to replace it, or
            // when the printing has requirements that the rows do not show.
            bool plainRuleWins = printed == null || effects.Count == 0 || printed.Requirements.Length > 0;
            rulesText.style.display = plainRuleWins ? DisplayStyle.Flex : DisplayStyle.None;
            for (int effectIndex = 0; effectIndex < effects.Count; effectIndex++)
            {
                VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList(EffectClass);
                VisualElement mark = new VisualElement { name = "icon", pickingMode = PickingMode.Ignore };
                mark.AddToClassList(EffectIconClass);
                VectorImage icon = Resources.Load<VectorImage>(DuelScreen.TriggerIconResource(effects[effectIndex]));
                if (icon == null)
                {
                    mark.style.display = DisplayStyle.None;
                }
                else
                {
                    mark.style.backgroundImage = new StyleBackground(Background.FromVectorImage(icon));
                }
                row.Add(mark);

                // The index is copied for the closures below; capturing the loop variable would
                // leave every row reading past the last effect.
                int effect = effectIndex;
                WrittenLine[] sequence = printed.EffectLines(effect);
                // A sequence that does not form a list is drawn as one label with the whole effect
                // text.
                if (!QuestText.Lists(sequence))
                {
                    Label said = EffectLabel();
                    // The text is given as a callback rather than a fixed string, presumably so
                    // MenuWords can fetch it again later.
                    MenuWords.Put(said, () => printed.EffectText(effect));
                    said.RegisterCallback<GeometryChangedEvent>(_ => FitMark(mark, said));
                    row.Add(said);
                    effectRows.Add(row);
                    continue;
                }

                // Every ordered part stays in this one text wrap.
                VisualElement lines = new VisualElement { pickingMode = PickingMode.Ignore };
                lines.AddToClassList(EffectLinesClass);
                for (int line = 0; line < sequence.Length; line++)
                {
                    Label said = EffectLabel();
                    // Each label re-reads the lines when asked and shows an empty string if that
                    // line has since gone, instead of indexing past the end.
                    int shown = line;
                    MenuWords.Put(said, () =>
                    {
                        WrittenLine[] asked = printed.EffectLines(effect);
                        return shown < asked.Length ? asked[shown].Text : string.Empty;
                    });
                    // Only the first line sizes the mark, since the mark lines up with the wrap's
                    // first line.
                    if (line == 0)
                    {
                        said.RegisterCallback<GeometryChangedEvent>(_ => FitMark(mark, said));
                    }
                    VisualElement part = QuestText.Set(sequence[line].Part, said);
                    // Only the wrap's outer edges keep their spacing, so the ordered parts read as
                    // one block of text.
                    Close(part, line == 0, line == sequence.Length - 1);
                    lines.Add(part);
                }
                row.Add(lines);
                effectRows.Add(row);
            }
        }

        /// <summary>Removes the inner margins and paddings between lines of one text wrap, while the outer edges keep theirs.</summary>
        private static void Close(VisualElement line, bool first, bool last)
        {
            foreach (Label text in line.Query<Label>().ToList())
            {
                if (!first)
                {
                    text.style.marginTop = 0;
                    text.style.paddingTop = 0;
                }
                if (!last)
                {
                    text.style.marginBottom = 0;
                    text.style.paddingBottom = 0;
                }
            }
        }

        private static Label EffectLabel()
        {
            Label label = new Label { pickingMode = PickingMode.Ignore };
            label.enableRichText = true;
            label.AddToClassList("t-body");
            label.AddToClassList(EffectTextClass);
            return label;
        }

        /// <summary>Keeps one square mark sized to the text and centred on its first line's cap height.</summary>
        private static void FitMark(VisualElement mark, Label said)
        {
            float fontSize = said.resolvedStyle.fontSize;
            // Before layout has resolved a font size, the mark is left alone and sized again on
            // the next geometry change.
            if (fontSize <= 0)
            {
                return;
            }
            float size = Mathf.Round(fontSize * MarkScale);
            // The height of a single capital gives the line box that the mark is centred in; for
            // example, a 20 font gives a mark of 22, and a line of 26 puts the mark 2 below the
            // label's top edges.
            float line = said.MeasureTextSize("A", 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).y;
            float top = Mathf.Round(said.resolvedStyle.marginTop + said.resolvedStyle.borderTopWidth
                + said.resolvedStyle.paddingTop + ((line - size) / 2f));
            // The mark is only restyled when its size or offset really changes, because restyling
            // raises another geometry event and would loop.
            if (Mathf.Approximately(mark.resolvedStyle.width, size) && Mathf.Approximately(mark.resolvedStyle.marginTop, top))
            {
                return;
            }
            mark.style.width = size;
            mark.style.height = size;
            mark.style.marginTop = top;
        }

        private void PaintTile()
        {
            // A tile template without a count-badge simply shows no count.
            if (countBadge == null)
            {
                return;
            }
            // A count of zero or less hides the badge rather than showing "0".
            countBadge.text = Count > 0 ? Count.ToString(CultureInfo.InvariantCulture) : string.Empty;
            countBadge.style.display = Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void PaintHero()
        {
            // The printing is captured once so the word callbacks keep reading the face they were
            // given, even after a later Show replaces Printed.
            PrintedFace printed = Printed;
            MenuWords.Put(cardName, () => printed == null ? string.Empty : printed.Name);
            MenuWords.Put(taxonomy, () => printed == null ? string.Empty : printed.Taxonomy);
            MenuWords.Put(rulesText, () => printed == null ? string.Empty : printed.Requirements);
            Effects(printed);
            serial.text = Printed == null ? string.Empty : PrintedFace.Caps(Printed.Serial);
            MenuWords.Put(artist, () => printed == null ? string.Empty : printed.Artist);
            setCode.text = Printed == null ? string.Empty : Printed.SetCode;
            if (Printed == null)
            {
                resourceWord.text = string.Empty;
                resourceValue.text = string.Empty;
                // An empty hero hides the suffix and both stat blocks, so no stray COST label or
                // icons show without figures.
                resourceSuffix.style.display = DisplayStyle.None;
                atkBlock.style.display = DisplayStyle.None;
                hpBlock.style.display = DisplayStyle.None;
                return;
            }
            MenuWords.Put(resourceWord, () => printed.ResourceWord);
            resourceWord.style.color = new StyleColor(InkFor(Printed.Colour));
            resourceValue.text = Printed.ResourceValue.ToString(CultureInfo.InvariantCulture);
            // Bounty printings show their figure without the COST suffix.
            resourceSuffix.style.display = Printed.IsBounty ? DisplayStyle.None : DisplayStyle.Flex;
            atkBlock.style.display = Printed.Atk.HasValue ? DisplayStyle.Flex : DisplayStyle.None;
            atkValue.text = Printed.Atk.HasValue ? Printed.Atk.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            hpBlock.style.display = Printed.MaxHp.HasValue ? DisplayStyle.Flex : DisplayStyle.None;
            hpValue.text = Printed.MaxHp.HasValue ? Printed.MaxHp.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            // The hit point colour is worked out again on every paint, because the colour given
            // when the block was built ignored the vision mode.
            Color32 hpInk = ResourcePalette.Of(ResourceColour.Hp, vision);
            hpValue.style.color = new StyleColor(hpInk);
            hpIcon.style.unityBackgroundImageTintColor = new StyleColor(hpInk);
        }

        /// <summary>
        /// A printing with no resource colour of its own falls back to the plain ink; otherwise its colour for the current vision mode.
        /// </summary>
        private Color32 InkFor(ResourceColour? resource)
        {
            return resource == null ? Ink : ResourcePalette.Of(resource.Value, vision);
        }

        private static VisualElement SlotIn(VisualElement root)
        {
            if (root.ClassListContains(SlotClass))
            {
                return root;
            }
            // When no element carries the slot class, the root itself becomes the slot.
            return root.Q(className: SlotClass) ?? root;
        }

        /// <summary>The leaf renderer's own <c>art</c>, created once under the slot for a template that lacks it and left alone where one is already there.</summary>
        private static VisualElement Leaf(VisualElement slot)
        {
            VisualElement existing = slot.Q(name: "art");
            if (existing != null)
            {
                return existing;
            }
            VisualElement created = new VisualElement { name = "art" };
            created.AddToClassList("card-slot__art");
            // The created art is put first so that the count badge and any frame siblings draw
            // above it.
            slot.Insert(0, created);
            return created;
        }

        /// <summary>Resolves one element the handoff gave a name for, failing the same way for every one rather than each call site inventing its own message.</summary>
        private static T Required<T>(VisualElement root, string name) where T : VisualElement
        {
            T found = root.Q<T>(name);
            if (found == null)
            {
                throw new ArgumentException(
                    "a card face was built over a tree with no `" + name + "` in it, which is the handoff's own name for one of the hero's elements",
                    nameof(root));
            }
            return found;
        }

        /// <summary>Builds the resource word, figure and suffix, and the attack and hit point blocks, in the profile card's stats row.</summary>
        private static void Stats(VisualElement stats,
            out Label word, out Label value, out Label suffix,
            out VisualElement atk, out Label atkValue, out VisualElement atkIcon,
            out VisualElement hp, out Label hpValue, out VisualElement hpIcon)
        {
            // The template's own stats children are thrown away and rebuilt in code, so the fields
            // always point at the elements built here.
            stats.Clear();
            stats.style.flexDirection = FlexDirection.Row;
            stats.style.alignItems = Align.Center;
            word = new Label(string.Empty) { name = "resource-word" };
            word.AddToClassList("t-display");
            word.AddToClassList("t-caption");
            stats.Add(word);
            VisualElement gap = new VisualElement { name = "stats-gap" };
            // The growing gap pushes the figure, suffix and stat blocks to the right and leaves
            // the resource word on the left.
            gap.style.flexGrow = 1;
            stats.Add(gap);
            value = new Label(string.Empty) { name = "resource-value" };
            value.AddToClassList("t-display");
            value.style.fontSize = 18;
            value.style.color = new StyleColor(Gold);
            stats.Add(value);
            suffix = new Label { name = "resource-suffix" };
            MenuWords.Put(suffix, "COST");
            suffix.AddToClassList("t-display");
            suffix.AddToClassList("t-caption");
            suffix.style.marginLeft = 4;
            stats.Add(suffix);
            atk = Stat(stats, "atk", AtkIconResource, InkStrong, out atkValue, out atkIcon);
            hp = Stat(stats, "hp", HpIconResource, ResourcePalette.Of(ResourceColour.Hp, ColourVision.Off), out hpValue, out hpIcon);
        }

        private static VisualElement Stat(VisualElement stats, string name, string icon, Color32 ink,
            out Label value, out VisualElement mark)
        {
            VisualElement block = new VisualElement { name = name };
            block.style.flexDirection = FlexDirection.Row;
            block.style.alignItems = Align.Center;
            block.style.marginLeft = 14;
            mark = new VisualElement { name = name + "-icon" };
            mark.style.width = 13;
            mark.style.height = 13;
            mark.style.flexShrink = 0;
            mark.style.unityBackgroundImageTintColor = new StyleColor(ink);
            VectorImage image = Resources.Load<VectorImage>(icon);
            // A missing icon leaves an empty 13 by 13 space, so the figure stays in the same
            // place.
            if (image != null)
            {
                mark.style.backgroundImage = new StyleBackground(Background.FromVectorImage(image));
            }
            block.Add(mark);
            value = new Label(string.Empty) { name = name + "-value" };
            value.AddToClassList("t-display");
            value.style.fontSize = 16;
            value.style.color = new StyleColor(ink);
            value.style.marginLeft = 5;
            block.Add(value);
            stats.Add(block);
            return block;
        }

        private static void SerialRow(VisualElement row,
            out Label serial, out Label artist, out Label setCode)
        {
            row.Clear();
            // Touch layouts let the row wrap and left-align every part, with fixed gaps; wider
            // layouts spread the serial, artist and set code across one line.
            bool touch = Badlands.Unity.Presentation.TouchLayout.On(row);
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = touch ? Wrap.Wrap : Wrap.NoWrap;
            row.style.justifyContent = touch ? Justify.FlexStart : Justify.SpaceBetween;
            serial = Margin("serial");
            row.Add(serial);
            artist = Margin("artist");
            artist.style.unityTextAlign = touch ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
            row.Add(artist);
            setCode = Margin("set-code");
            setCode.style.unityTextAlign = touch ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
            row.Add(setCode);
            if (touch)
            {
                serial.style.marginRight = 12;
                artist.style.marginRight = 12;
            }
        }

        private static Label Margin(string name)
        {
            Label label = new Label(string.Empty) { name = name };
            label.AddToClassList("t-display");
            label.AddToClassList("t-caption");
            label.style.color = new StyleColor(InkFaint);
            return label;
        }
    }
}
