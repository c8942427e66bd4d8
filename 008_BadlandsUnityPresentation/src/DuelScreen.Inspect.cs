using System;
using System.Collections.Generic;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed partial class DuelScreen : IDisposable
    {
        /// <summary>
        /// The first take offer wins when several are present; null means there is none.
        /// </summary>
        private static PlayAffordance? Takes(IReadOnlyList<PlayAffordance> plays)
        {
            foreach (var b in plays)
                if (b.Action is DuelAction.TakeFoundCard or DuelAction.TakeScriedCard) return b;
            return null;
        }

        /// <summary>
        /// Whether this card is ours to send to a window right now – one window,
        /// our private card, the piece free. The gesture window's one question:
        /// hand and tile ask it the same way, never restating the condition.
        /// </summary>
        public bool Placeable(CardEntity card)
        {
            if (card == null || presenter == null || !walking.HasValue || placing != null) return false;
            var asking = presenter.Question;
            return asking != null && Placement(asking) && presenter.EntityFor(walking.Value) == card;
        }

        // One answer asks for one slot: a kiter for an empty one, the Exile for a
        // trap's. Either way the question wants a card we hold, and the slot it
        // fills is marked on the board – the drag is the answer, never a second path.
        private static bool Placement(QuestionOffer asking) =>
            asking.Question.Asks is Asking.ArmySlot or Asking.TrapZone;

        /// <summary>
        /// Whether this card is ours to act on right now. A waiting question opens
        /// exactly one card when it asks for a slot, otherwise any card with present
        /// answers; with no question waiting, a take offer opens the card.
        /// </summary>
        private bool Takeable(CardEntity card)
        {
            // An ordered pick in progress opens no card for acting on.
            if (presenter == null || card == null || !Shows(card) || OrderedPick.HasValue) return false;
            var asking = presenter.Question;
            if (asking == null) return Takes(presenter.Plays) != null;
            // A slot question opens only the found card; any other question opens any card that
            // still has answers.
            return Placement(asking) ? card == finding : card.Answers.Count > 0;
        }

        /// <summary>
        /// Open the one card flow for this card. With no question waiting, a take
        /// offer names the card and plays; a question that asks for no slot is
        /// answered with the card; a slot question only inspects it.
        /// </summary>
        private void Chose(CardEntity card)
        {
            var asking = presenter.Question;
            // The card is named before the play goes out, so Find can match it to the question the
            // play brings.
            if (asking == null) { var q = Takes(presenter.Plays); if (q != null) { Found(card); Play(q); } return; }
            if (!Placement(asking)) { AnswerWith(card); return; }
            // A slot question is answered by dragging to the slot, so a press here only shows the
            // card.
            Inspect(card);
            opening = false;
        }

        private void Found(CardEntity card) { finding = card; findingFrom = presenter == null ? null : presenter.Offer; }

        // Finding names a card, not a proposal. A new offer with no question waiting
        // forgets the card named; a question asking for a found or revealed card is
        // answered once with the card's first answer.
        private void Find()
        {
            var card = finding;
            if (card == null || presenter == null) return;
            var asking = presenter.Question;
            if (asking == null)
            {
                var offer = presenter.Offer;
                // The named card is dropped only when a different offer appears; the offer it was
                // found under keeps it.
                if (offer != null && offer != findingFrom) finding = null;
                return;
            }
            var chosen = card.Answers;
            var made = Answered;
            // autoChosen holds the question object already answered, so a repeated Find for the
            // same window never answers twice; a new question object allows one more answer.
            if (asking.Question.Asks is Asking.FoundCard or Asking.RevealedCard && chosen.Count > 0 && made != null && autoChosen != asking)
            {
                // One marked answer per window – the card settles.
                autoChosen = asking;
                // choosing is raised only for the length of the answer callback, and the finally
                // lowers it even if the callback throws, so it cannot stay stuck on.
                choosing = true;
                // Only the first answer is used; the Count > 0 check above keeps chosen[0] in
                // range.
                try { var offered = chosen[0].Offered; Noted(offered); made(offered); }
                finally { choosing = false; }
            }
        }

        /// <summary>
        /// Whether a driven duel holds a found card whose answer is still to be given
        /// for the waiting question.
        /// </summary>
        private bool Finding()
        {
            var asking = presenter == null ? null : presenter.Question;
            return finding != null && driven && Answered != null && asking != null
                && asking.Question.Asks is Asking.FoundCard or Asking.RevealedCard
                && finding.Answers.Count > 0 && autoChosen != asking;
        }

        // A pile names its ledger in itself; a pile with an owner also says whose it is.
        private string Titled(ZoneAddress at)
        {
            // The nexus deck has its own fixed word; every other kind takes its general word.
            var word = at.Kind is ZoneKind.NexusDeck ? Narration.Say(Phrase.PileNexusDeck) : WordFor(at.Kind);
            // Piles with an owner are worded by whether that owner is the viewer.
            return at.Owner is { } seat ? Narration.Say(seat == presenter.Viewer ? Phrase.PileYours : Phrase.PileTheirs, PileName, word) : word;
        }

        // Every pile card a tile in the same drawer: face, offered edge, number. A press the
        // window swallowed is no pick.
        private void PileItem(CardEntity card)
        {
            if (menuTemplate == null) return;
            var row = menuTemplate.Instantiate();
            var item = InEntry<Button>(row, "duel-menu-item", MenuItemComponent);
            var face = InEntry<VisualElement>(item, "face", MenuItemComponent);
            Face(face, Hides(card) ? null : card);
            if (presenter != null && presenter.Replaying) Peekable(item, face, card);
            InEntry<VisualElement>(item, MenuBadgeName, MenuItemComponent).BringToFront();
            item.AddToClassList(PileCardClass);
            item.name = "pile-card-" + Number(pileItems.Count);
            item.userData = card;
            // Registered for the trickle-down phase so the grip is recorded before the tile's own
            // children see the press.
            item.RegisterCallback<PointerDownEvent>(_ => { Gripped(card); PressedOn(item, card); }, TrickleDown.TrickleDown);
            // The click fires even for a press the window already swallowed; that press is dropped
            // here.
            item.clicked += () => { if (!Swallowed(item)) Pressed(card); };
            PileRows.Add(item);
            pileItems.Add(item);
            // The offered edge shows only while Looking; ordering marks take over otherwise.
            item.EnableInClassList(PileOfferedClass, Looking && card.Offered);
            Numbered(item);
        }

        /// <summary>
        /// A concealed card stays blank unless the pointer rests on it or a press holds it.
        /// </summary>
        private bool Hides(CardEntity card)
            => presenter != null && presenter.Conceals(card) && pointedTile != card && heldPeek != card;

        // The aim belongs to the tile it names. Whatever holds the pointer, or a press still
        // holding, reveals its card; a touch raises no hover, only the press and its lift.
        private void Peekable(Button tile, VisualElement face, CardEntity card)
        {
            tile.RegisterCallback<PointerEnterEvent>(entered =>
            {
                // Touch raises enter and leave too; ignoring them keeps a touch from acting as a
                // hover.
                if (entered.pointerType == PointerType.touch) return;
                pointedTile = card;
                Face(face, Hides(card) ? null : card);
            }, TrickleDown.NoTrickleDown);
            tile.RegisterCallback<PointerLeaveEvent>(left =>
            {
                // A leave clears the aim only if this tile still holds it, so a late leave cannot
                // clear a newer tile's aim.
                if (left.pointerType == PointerType.touch || pointedTile != card) return;
                pointedTile = null;
                Face(face, Hides(card) ? null : card);
            }, TrickleDown.NoTrickleDown);
            // The face is redrawn after heldPeek changes, because Hides reads heldPeek.
            tile.RegisterCallback<PointerDownEvent>(_ => { heldPeek = card; Face(face, Hides(card) ? null : card); }, TrickleDown.TrickleDown);
            tile.RegisterCallback<PointerUpEvent>(_ => Lifted(face, card), TrickleDown.TrickleDown);
            tile.RegisterCallback<PointerCancelEvent>(_ => Lifted(face, card), TrickleDown.TrickleDown);
        }

        private void Lifted(VisualElement face, CardEntity card)
        {
            // Only the tile whose press set heldPeek releases it; a lift or cancel elsewhere
            // leaves it in place.
            if (heldPeek != card) return;
            heldPeek = null;
            Face(face, Hides(card) ? null : card);
        }

        // The running order is shown, not described: each picked card reads its place.
        // Every card outside the order carries no mark and no place.

        private void Numbered(Button item)
        {
            // While Looking, no card carries an order mark; IndexOf gives −1 for cards outside the
            // order, which clears both classes and the label.
            var place = Looking ? -1 : ordering.IndexOf(item.userData as CardEntity);
            item.EnableInClassList(PileOrderedClass, place >= 0);
            item.EnableInClassList(PickedClass, place >= 0);
            // Places shown start at 1 while the list index starts at 0.
            InEntry<Label>(item, MenuWorthName, MenuItemComponent).text = place >= 0 ? Number(place + 1) : string.Empty;
        }

        private void Gripped(CardEntity card) { gripping = CarriedOff(card) ? card : null; }

        // A replay carries nothing off. A reserve view carries what gestures or places,
        // another open view only what gestures, and off stage what can be taken.

        private bool CarriedOff(CardEntity card)
        {
            if (presenter != null && presenter.Replaying) return false;
            // In a reserve view a placeable card also counts, so the slot drag can start from the
            // reserve list.
            if (viewingReserve.HasValue) return DuelUi.Gestured(card) || Placeable(card);
            return viewing != null ? DuelUi.Gestured(card) : Takeable(card);
        }

        /// <summary>
        /// Choosing in order is a press's first job: the named card takes its place in the order.
        /// Otherwise a press answers a waiting question with the card, or inspects it.
        /// </summary>
        private void Pressed(CardEntity card)
        {
            // While an ordered pick runs, a press only places the card in the order; it neither
            // answers nor inspects.
            if (!Looking && OrderedPick.HasValue) { PickInOrder(card); return; }
            // A card the press could carry off is left to the gesture, and a concealed card is
            // neither answered nor shown.
            if (CarriedOff(card) || presenter != null && presenter.Conceals(card)) return;
            if (presenter != null && presenter.Question != null && card.Answers.Count > 0)
            {
                // The open view closes before answering, so the answer is not given behind a view
                // still on screen.
                CloseView();
                AnswerWith(card);
                return;
            }
            Inspect(card);
            opening = false;
        }

        /// <summary>
        /// Show a card face in the detail panel and tell listeners which card is open.
        /// </summary>
        public void Inspect(CardEntity? card)
        {
            // Blank cards and cards with no printing cannot fill the panel, so they close it
            // instead.
            if (card == null || card.IsBlank || card.Printing == null) { CloseInspect(); return; }
            if (!inspectOpen)
            {
                Sounds.Play(SoundCue.InspectOpen);
            }
            // Read inspectOpen before it is set true: opening is true only on a fresh open and
            // false when an already open panel switches to another card.
            opening = !inspectOpen;
            inspecting = card;
            inspectOpen = true;
            screenRoot?.AddToClassList(InspectingClass);
            Fill(card);
            InspectEntrance.Set(true);
            Surfaced();
            Told(card);
        }

        public void CloseInspect()
        {
            InspectEntrance.Set(false);
            opening = false;
            // The entrance is always set hidden, but the close sound, state reset and listener
            // call happen only when the panel was open, so repeated closes stay silent.
            if (!inspectOpen) return;
            Sounds.Play(SoundCue.InspectClose);
            inspectOpen = false;
            inspecting = null;
            screenRoot?.RemoveFromClassList(InspectingClass);
            Surfaced();
            Told(null);
        }

        // On a touch layout the detail stands beside the card, its height fitted to the
        // stage; elsewhere it returns to its stylesheet place.
        private void StandBesideCard()
        {
            var overlay = InspectOverlay;
            var detail = InspectDetail;
            if (overlay == null || detail == null) return;
            if (Eye == null || !TouchLayout.On(screenRoot))
            {
                // The inline styles are cleared only once after leaving the touch layout, so the
                // stylesheet placement takes over again and is not rewritten on every call.
                if (besideCard)
                {
                    detail.style.position = StyleKeyword.Null;
                    detail.style.right = StyleKeyword.Null;
                    detail.style.top = StyleKeyword.Null;
                    detail.style.bottom = StyleKeyword.Null;
                    detail.style.minHeight = StyleKeyword.Null;
                    detail.style.maxHeight = StyleKeyword.Null;
                    besideCard = false;
                }
                return;
            }
            // A closed panel or one not yet attached to a panel keeps its current styles.
            if (!inspectOpen || overlay.panel == null) return;
            var screen = overlay.panel.visualTree.layout.height;
            var stage = overlay.worldBound;
            // Before the first layout pass the sizes are NaN or zero; the fit waits for a later
            // call instead of writing bad styles.
            if (float.IsNaN(screen) || screen <= 0 || float.IsNaN(stage.height) || stage.height <= 0) return;
            var answering = presenter != null && presenter.Question != null;
            var extent = InspectStage.TouchExtent(Eye, answering);
            // floor is the lower of the touch extent's bottom and the stage's padded bottom. With
            // screen 1000, extent (0.2, 0.9), stage 100 to 950 and 10 padding on each side: floor
            // = min(900, 940) = 900, height = 900 − 100 − 10 = 790, full = min(700, 790) = 700.
            var floor = Mathf.Min(extent.y * screen, stage.yMax - overlay.resolvedStyle.paddingBottom);
            var height = floor - stage.yMin - overlay.resolvedStyle.paddingTop;
            var full = Mathf.Min((extent.y - extent.x) * screen, height);
            // When a question waits, the panel's top leaves InspectHeadroom of the screen free
            // above floor, still capped by height; otherwise it takes the full fitted height (700
            // in the example).
            var top = answering ? Mathf.Min(floor - InspectHeadroom * screen - stage.yMin, height) : full;
            detail.style.position = Position.Absolute;
            detail.style.right = 0f;
            detail.style.top = StyleKeyword.Auto;
            // bottom is measured up from the stage's lower edge: 950 − 900 = 50 in the example.
            detail.style.bottom = stage.yMax - floor;
            // minHeight never exceeds maxHeight, so the headroom cap always wins over the full
            // height.
            detail.style.minHeight = Mathf.Min(full, top);
            detail.style.maxHeight = top;
            besideCard = true;
        }

        // While a card is open the pile drawer and the chronicle stand down; the pile
        // button shows only while there are pile cards and nothing is held.
        private void Surfaced()
        {
            var viewing = presenter != null && presenter.HasView;
            if (viewing) Proposal();
            // The pile button hides while the panel is open or something is held, and whenever
            // there are no pile cards.
            PileEntrance.Set(pileItems.Count > 0 && !inspectOpen && (presenter == null || presenter.Held == null));
            ChronicleRoot.style.display = inspectOpen || demo || presenter == null || !presenter.HasView ? DisplayStyle.None : DisplayStyle.Flex;
            Cogged();
        }

        private void Told(CardEntity? card) => Inspected?.Invoke(card);

        private void Shown()
        {
            if (!inspectOpen) return;
            // A refresh closes the panel if the open card has since become blank or lost its
            // printing; otherwise it refills it with current values.
            if (inspecting == null || inspecting.IsBlank || inspecting.Printing == null) { CloseInspect(); return; }
            Fill(inspecting);
        }

        private void Outside(PointerDownEvent down)
        {
            // The pointer-down that follows an opening is spent once without closing, so the press
            // that opened the panel cannot also close it; only a later press outside the detail
            // closes it.
            if (opening) { opening = false; return; }
            if (down.target is VisualElement target && (target == InspectDetail || InspectDetail.Contains(target))) return;
            CloseInspect();
        }

        private void Fill(CardEntity card)
        {
            var printing = card.Printing!;
            var view = card.Card;
            var effective = view.Effective;
            InspectedName.text = Narration.Card(card.DisplayName);
            // An ordinal compare, so a case or culture difference still counts as a changed name.
            var differ = !string.Equals(card.DisplayName, printing.Name, StringComparison.Ordinal);
            InspectedPrintedName.text = differ ? Narration.Say(Phrase.InspectPrintedName, OutcomeDuelistName, Upper(Narration.Card(printing.Name))) : string.Empty;
            InspectedPrintedName.style.display = differ ? DisplayStyle.Flex : DisplayStyle.None;
            // The resource gem and the team crown print their own value in their own voice.
            var bountied = printing.Kind == CardKind.Team;
            var icon = bountied ? BountyIconResource : ResourceIconResource(printing.ResourceType);
            var mark = InspectedCost.Q<VisualElement>(InspectCostIconName);
            // A team card whose bounty icon fails to load falls back to the crown; a false result
            // means no icon was found.
            var resource = Marked(mark, icon, InkStrong) || bountied && Marked(mark, CrownIconResource, InkStrong);
            mark.style.display = resource ? DisplayStyle.Flex : DisplayStyle.None;
            // Without an icon the cost shows the card's economy words instead of a number.
            InspectedCostValue.text = resource ? Number(printing.ResourceValue) : Upper(PlayWords.Economy(printing));
            Types(printing, effective);
            var stats = effective?.Stats;
            var combat = stats == null ? DisplayStyle.None : DisplayStyle.Flex;
            InspectedAtkBlock.style.display = combat;
            InspectedHpBlock.style.display = combat;
            if (stats != null)
            {
                var printed = printing.Stats;
                Moved(InspectedAtk, stats.Atk, printed?.BaseAtk);
                Moved(InspectedHp, stats.CurrentHp, printed?.BaseMaxHp);
                Moved(InspectedHpMax, stats.MaxHp, printed?.BaseMaxHp);
            }
            var metadata = printing.Metadata;
            InspectedFooter.text = metadata == null
                ? string.Empty
                : Upper(string.Join(Narration.Say(Phrase.InspectFooterSeparator), new[] { Narration.Say(Phrase.InspectArtist, "artist", metadata.Artist), metadata.SetCode, metadata.Rarity, metadata.Serial }));
            // Requirements – below the header, above the effects; a card that asks for none shows none.
            var spans = RulesMarkup.Parse(Narration.CardText(printing.RulesText ?? string.Empty));
            // Requirements come from the localized text, so they show in the player's language.
            Required(spans.Requirements);
            // The glossary reads the printed English words; the shown words stay in the player's language.
            var english = RulesMarkup.Parse(printing.RulesText ?? string.Empty);
            var glossary = new Glossing(presenter == null ? null : presenter.Keywords, Narration.Language);
            foreach (var trigger in Triggers) Effects(card, trigger, Under(spans, trigger), Under(english, trigger), glossary);
            Said(InspectOnThisCardName, OnThisCard(card, view, effective));
        }

        /// <summary>
        /// The type line: the card's kind, then each subtype it has now.
        /// </summary>
        private void Types(CatalogueEntry printing, EffectiveView? effective)
        {
            InspectedTypes.Clear();
            Chip(PlayWords.KindWords(printing.Kind));
            if (effective == null) return;
            foreach (var subtype in effective.Subtypes) Chip(Narration.Word(subtype));
        }

        /// <summary>A glass-plated chip holding one type word; it lets the pointer through.</summary>
        private void Chip(string word)
        {
            var chip = new VisualElement();
            chip.AddToClassList("chip");
            chip.AddToClassList("chip--cut");
            chip.AddToClassList(InspectTypeClass);
            chip.pickingMode = PickingMode.Ignore;
            chip.Add(Plated("plate--glass"));
            var label = new Label(Upper(word));
            label.AddToClassList("t-display");
            label.AddToClassList(InspectTypeLabelClass);
            label.pickingMode = PickingMode.Ignore;
            chip.Add(label);
            InspectedTypes.Add(chip);
        }

        private static VisualElement Plated(string variant)
        {
            var plate = new VisualElement();
            plate.AddToClassList("plate");
            plate.AddToClassList(variant);
            plate.pickingMode = PickingMode.Ignore;
            return plate;
        }

        // Changed numbers show the changed value in status tone; an unchanged
        // figure reads in strong ink.
        private static void Moved(Label said, int now, int? printed)
        {
            said.text = Number(now);
            // With no printed figure, or an unchanged one, the value reads in strong ink;
            // otherwise raised or lowered tone shows the direction of the change.
            if (printed is not int was || now == was) { said.style.color = new StyleColor(InkStrong); return; }
            said.style.color = new StyleColor(now > was ? Raised : Lowered);
        }

        // An icon missing from the resources leaves the mark empty and says so.
        private static bool Marked(VisualElement mark, string icon, Color32 ink)
        {
            mark.style.unityBackgroundImageTintColor = new StyleColor(ink);
            var art = Resources.Load<VectorImage>(icon);
            // A failed load clears any image left from the previous card.
            if (art == null) { mark.style.backgroundImage = StyleKeyword.Null; return false; }
            mark.style.backgroundImage = new StyleBackground(Background.FromVectorImage(art));
            return true;
        }

        // Requirements name what must be true before a card's effect can be chosen:
        // they sit under the header and above the trigger sections, and a card that
        // asks for nothing puts none on show.
        private void Required(IReadOnlyList<string> demands)
        {
            var section = sections[InspectRequirementsName];
            var lines = section.Q<VisualElement>(InspectLinesName);
            lines.Clear();
            for (var index = 0; index < demands.Count; index++)
            {
                // Number, then clause: the numeral is a fixed slot of its own so the
                // bodies start on the same x.
                var line = new VisualElement();
                line.AddToClassList(InspectRequirementClass);
                line.pickingMode = PickingMode.Ignore;
                var number = new Label(Number(index + 1) + ".");
                number.AddToClassList("t-numeral");
                number.AddToClassList(InspectRequirementNumberClass);
                number.pickingMode = PickingMode.Ignore;
                line.Add(number);
                var clause = new Label(demands[index]);
                clause.AddToClassList("t-body");
                clause.AddToClassList(InspectRequirementTextClass);
                clause.pickingMode = PickingMode.Ignore;
                line.Add(clause);
                lines.Add(line);
            }
            // The section is cleared before filling, so a card with no requirements leaves no
            // lines from the previous card.
            section.style.display = demands.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Marked(VisualElement section, Trigger trigger)
        {
            var icon = section.Q<VisualElement>(InspectSectionIconName);
            var bar = section.Q<VisualElement>(InspectSectionBarName);
            if (icon == null || bar == null) return;
            // A missing trigger icon falls back to the plain bar, so the section always shows
            // exactly one of the two marks.
            var keyworded = Marked(icon, TriggerIconResource(trigger), Untinted);
            icon.style.display = keyworded ? DisplayStyle.Flex : DisplayStyle.None;
            bar.style.display = keyworded ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void Effects(CardEntity card, Trigger trigger, IReadOnlyList<PrintedEffect> spans, IReadOnlyList<PrintedEffect> english, Glossing glossing)
        {
            var section = sections[SectionFor(trigger)];
            Marked(section, trigger);
            var lines = section.Q<VisualElement>(InspectLinesName);
            lines.Clear();
            // A declared play is attached only when the trigger has exactly one effect, so its
            // target is unambiguous.
            var play = spans.Count == 1 ? Declaring(card, trigger) : null;
            for (var index = 0; index < spans.Count; index++)
            {
                // Each effect gets its own bold set, so a term marked in one effect is not bolded
                // in the next.
                var bold = new HashSet<string>(StringComparer.Ordinal);
                // When the English text has fewer effects than the localized one, the extra
                // effects get no glossary and no bolding source.
                var explained = index < english.Count ? glossing.Read(english[index].Lines, bold) : new List<KeyValuePair<string, KeywordGlossaryRow>>();
                lines.Add(Row(spans[index], index < english.Count ? english[index] : null, play, line => glossing.Bold(line, bold)));
                if (explained.Count > 0) lines.Add(Gloss(explained, glossing));
            }
            // A trigger with no effects hides its whole section.
            section.style.display = spans.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static VisualElement Gloss(IReadOnlyList<KeyValuePair<string, KeywordGlossaryRow>> explained, Glossing glossing)
        {
            var stack = new VisualElement { pickingMode = PickingMode.Ignore };
            stack.AddToClassList(InspectGlossClass);
            foreach (var term in explained)
            {
                var line = new Label(glossing.Explained(term.Key, term.Value)) { pickingMode = PickingMode.Ignore };
                line.AddToClassList("t-body");
                line.AddToClassList(InspectGlossLineClass);
                stack.Add(line);
            }
            return stack;
        }
    }
}
