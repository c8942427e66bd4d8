using System;
using System.Collections.Generic;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus;

/// <summary>
/// The menu's modal dialog. It shows a document to agree to, a document to read,
/// or an offer to accept or decline.
/// </summary>
public sealed class MenuDialog
{
    /// <summary>
    /// The titles of the two legal documents, translated by <see cref="TitleOf"/>.
    /// </summary>
    public const string TermsTitle = "TERMS OF SERVICE";

    public const string PrivacyTitle = "PRIVACY POLICY";

    public const string NotPublishedSentence =
        "This document hasn't been published on the web server this client is pointed at.";

    public const string UnreachableSentence =
        "The web server at {0} didn't answer. Check that it is running, and the address under Settings.";

    public const string UnreadableSentence =
        "The web server answered something this client can't read. Try again, or check the address under Settings.";

    /// <summary>
    /// How far short of the end of a text still counts as reaching it. The viewport
    /// and the content are measured in real pixels, so the last place a drag can come
    /// to rest is never exactly where the arithmetic says it should.
    /// </summary>
    private const float Epsilon = 0.5f;

    private const string CancelWord = "CANCEL";

    private const string AgreeWord = "AGREE";

    public const float BriefWidth = 46;

    public const float BriefMaxWidth = 620;

    /// <summary>
    /// How much of the screen a wide dialog takes, in each direction.
    /// </summary>
    public const float WideWidth = 86;

    public const float WideMaxWidth = 1160;

    public const float WideHeight = 88;

    /// <summary>
    /// The buttons the focus cycles over while agreeing or offering, and while reading.
    /// </summary>
    private readonly VisualElement[] agreeingOrder;

    private readonly VisualElement[] readingOrder;

    /// <summary>
    /// The buttons' labels, which <see cref="Offering"/> rewords.
    /// </summary>
    private readonly Label cancelLabel;

    private readonly Label agreeLabel;

    /// <summary>
    /// Set only while an agreement is on offer and run once, and only when it was
    /// made. Not even <see cref="Decline"/> and <see cref="Cancel"/> leave it behind
    /// to be made later.
    /// </summary>
    private Action agreed;

    /// <summary>
    /// Set only while an offer is open, and run when it is declined.
    /// </summary>
    private Action declined;

    /// <summary>
    /// Whichever element had the focus when this dialog opened, focused again when
    /// it closes.
    /// </summary>
    private VisualElement caretWas;

    public MenuDialog(VisualElement root)
    {
        if (root == null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        // The constructor throws as soon as the layout lacks a required element, so a mismatch
        // shows up when the menu is built rather than on first open.
        Root = Required<VisualElement>(root, "dialog");
        Plate = Required<VisualElement>(root, "plate");
        Title = Required<Label>(root, "title");
        Body = Required<ScrollView>(root, "body");
        Text = Required<Label>(root, "text");
        CancelButton = Required<Button>(root, "cancel");
        CloseButton = Required<Button>(root, "close");
        AgreeButton = Required<Button>(root, "agree");

        // The labels are looked up by class inside each button, so Offering can reword them
        // without replacing the buttons' children.
        cancelLabel = CancelButton.Q<Label>(className: "btn__label");
        agreeLabel = AgreeButton.Q<Label>(className: "btn__label");

        Text.enableRichText = true;

        agreeingOrder = new VisualElement[] { CancelButton, AgreeButton };
        readingOrder = new VisualElement[] { CloseButton };

        CancelButton.clicked += Decline;
        CloseButton.clicked += Cancel;
        AgreeButton.clicked += Agree;

        // Trickling down lets the dialog see keys and navigation before the focused button or
        // anything behind it does.
        Root.RegisterCallback<KeyDownEvent>(Typed, TrickleDown.TrickleDown);
        Root.RegisterCallback<NavigationMoveEvent>(Moved, TrickleDown.TrickleDown);
        Root.RegisterCallback<NavigationSubmitEvent>(Submitted, TrickleDown.TrickleDown);

        // Whether agreeing is allowed is checked again whenever the text or the
        // viewport changes size, or the text is scrolled.
        Body.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => Gate());
        Body.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => Gate());
        Body.verticalScroller.valueChanged += _ => Gate();

        // The dialog starts hidden, and only the Open path shows it.
        Root.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// The dimmed field and everything closed inside it, the only thing shown or
    /// hidden from outside.
    /// </summary>
    public VisualElement Root { get; }

    public VisualElement Plate { get; }

    public Label Title { get; }

    public ScrollView Body { get; }

    public Label Text { get; }

    /// <summary>
    /// Always declines.
    /// </summary>
    public Button CancelButton { get; }

    /// <summary>
    /// Shown only while reading; it closes the dialog without agreeing or declining.
    /// </summary>
    public Button CloseButton { get; }

    public Button AgreeButton { get; }

    public bool Showing { get; private set; }

    public DialogMode Mode { get; private set; }

    /// <summary>
    /// How wide and tall the dialog is, chosen when it opens.
    /// </summary>
    public DialogSize Size { get; private set; }

    /// <summary>
    /// Whether the end of the document is in view, which is when agreeing to it is
    /// allowed. Measured from the layout rather than remembered.
    /// </summary>
    public bool Read
    {
        get
        {
            float viewport = Body.contentViewport.layout.height;
            float content = Body.contentContainer.layout.height;
            // Before the first layout pass the heights are NaN, and a collapsed viewport has no
            // height; neither counts as read, so agreeing stays locked until there is something
            // measured to reach.
            if (float.IsNaN(viewport) || float.IsNaN(content) || viewport <= 0)
            {
                return false;
            }

            // A text that fits in the viewport is read at once, since there is nothing to scroll.
            if (content <= viewport + Epsilon)
            {
                return true;
            }

            // Read once the offset is within Epsilon of the furthest scroll: with content 1200 and
            // viewport 400, an offset of 799.5 or more counts.
            return Body.scrollOffset.y >= (content - viewport) - Epsilon;
        }
    }

    /// <summary>
    /// The buttons the focus cycle is over: cancel and agree while agreeing or
    /// offering, and the close button alone while reading.
    /// </summary>
    public IReadOnlyList<VisualElement> FocusOrder =>
        Mode == DialogMode.Reading ? readingOrder : agreeingOrder;

    /// <summary>
    /// Open this dialog for a document to agree to; <paramref name="agreed"/> runs
    /// once it has been agreed to.
    /// </summary>
    public void Agreeing(string title, string body, Action agreed)
    {
        // The callback is stored before Open, which resets the buttons and gates agreeing, so the
        // dialog is never showing in agreeing mode without one.
        this.agreed = agreed ?? throw new ArgumentNullException(nameof(agreed));

        Open(DialogMode.Agreeing, title, body);
    }

    /// <summary>
    /// Open this dialog for a document the player may only read. Its title and text
    /// take rich text.
    /// </summary>
    public void Reading(string title, string body)
    {
        // Clearing the callback keeps an earlier offer from being run through this dialog while it
        // is only being read.
        agreed = null;

        Open(DialogMode.Reading, title, body);
    }

    /// <summary>
    /// Open this dialog, wide, for a document to read whose title and text are shown
    /// as they are, without rich text.
    /// </summary>
    public void ReadingPlain(string title, string body)
    {
        agreed = null;

        Open(DialogMode.Reading, title, body, plain: true, size: DialogSize.Wide);
    }

    /// <summary>
    /// Open this dialog for something to accept or decline, and run nothing until
    /// then. Accepting is allowed from the start.
    /// </summary>
    public void Offering(string title, string body, string accept, string decline,
        Action accepted, Action declined, DialogSize size = DialogSize.Document)
    {
        agreed = accepted ?? throw new ArgumentNullException(nameof(accepted));
        this.declined = declined ?? throw new ArgumentNullException(nameof(declined));

        // The custom labels are put after Open, because Open resets both labels to the default
        // words.
        Open(DialogMode.Offering, title, body, size: size);

        MenuWords.Put(agreeLabel, accept);
        MenuWords.Put(cancelLabel, decline);
    }

    /// <summary>
    /// Accept what is in view and close. Does nothing in reading mode.
    /// </summary>
    public void Agree()
    {
        if (!Showing || Mode == DialogMode.Reading)
        {
            return;
        }

        // The callback is taken before Close clears it, and run only after the dialog has closed
        // and given the focus back, so a callback that opens another dialog finds this one already
        // shut.
        Action run = agreed;

        Close();

        if (run != null)
        {
            run();
        }
    }

    /// <summary>
    /// Close the dialog, and run the declining action when an offer was open.
    /// </summary>
    public void Decline()
    {
        if (!Showing)
        {
            return;
        }

        // Only an offer has a declining action; declining a document to agree to just closes it.
        Action run = Mode == DialogMode.Offering ? declined : null;

        Close();

        if (run != null)
        {
            run();
        }
    }

    /// <summary>
    /// Close this dialog from any mode, running nothing.
    /// </summary>
    public void Cancel()
    {
        if (!Showing)
        {
            return;
        }

        Close();
    }

    /// <summary>
    /// Enable the agree button: always for an offer, and for a document to agree to
    /// only once it has been read to the end.
    /// </summary>
    public void Gate() =>
        AgreeButton.SetEnabled(Mode == DialogMode.Offering ||
                               (Mode == DialogMode.Agreeing && Read));

    /// <summary>
    /// Move the focus around <see cref="FocusOrder"/>, forwards or backwards and
    /// wrapping at either end, skipping buttons that are disabled.
    /// </summary>
    public void Move(int step)
    {
        IReadOnlyList<VisualElement> order = FocusOrder;
        int count = order.Count;
        // Holding returns -1 when the focus is outside the cycle; the first step then lands on the
        // first button going forwards, or the last going backwards.
        int on = Holding();

        // At most one try per button, so a cycle whose buttons are all disabled ends without
        // moving the focus.
        for (int tried = 0; tried < count; tried++)
        {
            on = on < 0
                ? (step > 0 ? 0 : count - 1)
                : (((on + step) % count) + count) % count;

            if (!order[on].enabledInHierarchy)
            {
                continue;
            }

            order[on].Focus();

            return;
        }
    }

    private void Open(DialogMode mode, string title, string body,
        bool plain = false, DialogSize size = DialogSize.Document)
    {
        Mode = mode;

        Fit(size);

        Title.enableRichText = !plain;
        Text.enableRichText = !plain;

        Title.style.whiteSpace = plain
            ? WhiteSpace.Normal
            : new StyleEnum<WhiteSpace>(StyleKeyword.Null);

        // Null title or body shows as empty text rather than failing.
        MenuWords.Put(Title, () => title ?? string.Empty);
        Text.text = body ?? string.Empty;

        MenuWords.Put(agreeLabel, AgreeWord);
        MenuWords.Put(cancelLabel, CancelWord);

        bool offered = mode != DialogMode.Reading;

        CancelButton.style.display = offered ? DisplayStyle.Flex : DisplayStyle.None;
        AgreeButton.style.display = offered ? DisplayStyle.Flex : DisplayStyle.None;
        CloseButton.style.display = offered ? DisplayStyle.None : DisplayStyle.Flex;

        // Every opening starts at the top, so a document is never already read because an earlier
        // one was scrolled to its end.
        Body.scrollOffset = Vector2.zero;

        // Gate runs here as well as on layout changes, so the agree button reflects the new mode
        // before the first layout pass arrives.
        Gate();

        // The previous focus is captured before FocusOrder[0] takes it, or Close would return
        // focus to the dialog's own button.
        caretWas = Root.panel?.focusController?.focusedElement as VisualElement;

        Showing = true;

        Root.style.display = DisplayStyle.Flex;

        // In agreeing mode the first button is cancel, so the focus never opens on a button that
        // may still be disabled.
        FocusOrder[0].Focus();

        Sounds.Play(SoundCue.DialogOpen);
    }

    private void Fit(DialogSize size)
    {
        Size = size;

        // Unstyled width, height and bounds fall back to the stylesheet: shrinking a
        // dialog has to give the width it took back, or the next document opens as
        // small as this one did.
        bool brief = size == DialogSize.Brief;
        bool wide = size == DialogSize.Wide;

        StyleLength unstyled = new StyleLength(StyleKeyword.Null);

        Plate.style.width = brief
            ? Length.Percent(BriefWidth)
            : wide ? Length.Percent(WideWidth) : unstyled;
        Plate.style.maxWidth = brief
            ? new StyleLength(BriefMaxWidth)
            : wide ? new StyleLength(WideMaxWidth) : unstyled;

        Plate.style.height = brief ? new StyleLength(StyleKeyword.Auto) :
            wide ? Length.Percent(WideHeight) : unstyled;
        // The min-height is zeroed for a brief dialog only and returned to the stylesheet
        // otherwise.
        Plate.style.minHeight = brief ? new StyleLength(0f) : new StyleLength(StyleKeyword.Null);

        // A brief body does not grow, so a short message is not stretched to the plate's height.
        Body.style.flexGrow = brief ? 0 : 1;
        Body.style.flexBasis = brief ? new StyleLength(StyleKeyword.Auto)
            : new StyleLength(StyleKeyword.Null);
    }

    private void Close()
    {
        // The sound plays only when the dialog was open, even though Close still clears the state
        // either way.
        if (Showing)
        {
            Sounds.Play(SoundCue.DialogClose);
        }

        Showing = false;
        agreed = null;
        declined = null;

        Root.style.display = DisplayStyle.None;

        // Nothing keeps the focus behind a window that has closed, whether the player
        // agreed, declined, or read and dismissed.
        caretWas?.Focus();
        caretWas = null;
    }

    /// <summary>
    /// Where the focus cycle stands right now, found by walking up from the focused
    /// element to whichever button of <see cref="FocusOrder"/> holds it; -1 if none.
    /// </summary>
    private int Holding()
    {
        VisualElement at = Root.panel?.focusController?.focusedElement as VisualElement;
        IReadOnlyList<VisualElement> order = FocusOrder;

        while (at != null)
        {
            for (int i = 0; i < order.Count; i++)
            {
                if (ReferenceEquals(order[i], at))
                {
                    return i;
                }
            }

            at = at.parent;
        }

        return -1;
    }

    private void Typed(KeyDownEvent pressed)
    {
        switch (pressed.keyCode)
        {
            case KeyCode.Tab:
                Move(pressed.shiftKey ? -1 : 1);
                break;

            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                Pressed();
                break;

            default:
                // Other keys pass through untouched; a tab or newline that arrives as a character
                // without its key code is still swallowed, so it never reaches anything behind the
                // dialog.
                if (pressed.character != '\t' &&
                    pressed.character != '\n' &&
                    pressed.character != '\r')
                {
                    return;
                }

                break;
        }

        Mine(pressed);
    }

    private void Pressed()
    {
        int on = Holding();
        if (on < 0)
        {
            return;
        }

        // Any button other than agree declines on Enter, and in reading mode that is the close
        // button, which only closes since no offer is open.
        if (ReferenceEquals(FocusOrder[on], AgreeButton))
        {
            // Enter agrees only while the agree button itself allows it.
            if (AgreeButton.enabledSelf)
            {
                Agree();
            }
        }
        else
        {
            Decline();
        }
    }

    /// <summary>
    /// Keep a key or a navigation event from reaching anything behind the dialog:
    /// trickling down, the dialog sees an event first, and stops it here.
    /// </summary>
    private void Mine(EventBase key)
    {
        // The focus controller is told to ignore the event as well, so its own navigation does not
        // move the focus alongside Tab.
        Root.panel?.focusController?.IgnoreEvent(key);
        key.StopPropagation();
    }

    /// <summary>
    /// Navigation moves are swallowed; the focus moves only by Tab.
    /// </summary>
    private void Moved(NavigationMoveEvent moved)
    {
        Mine(moved);
    }

    private void Submitted(NavigationSubmitEvent submitted) => Mine(submitted);

    /// <summary>
    /// A document's own title, whichever of the two it is.
    /// </summary>
    public static string TitleOf(Badlands.WebClient.LegalDocumentName document) =>
        MenuWords.Say(document == Badlands.WebClient.LegalDocumentName.Privacy
            ? PrivacyTitle
            : TermsTitle);

    private static T Required<T>(VisualElement root, string name) where T : VisualElement
    {
        // Q finds the first descendant of that type with that name, searching the whole tree under
        // root.
        T found = root.Q<T>(name);
        if (found == null)
        {
            throw new InvalidOperationException(
                "components/Dialog.uxml has no " + typeof(T).Name + " named " + name);
        }

        return found;
    }
}
