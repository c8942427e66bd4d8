/*
 * Shows a full-screen overlay, hidden at first, that either offers a deck or just tells the player
 * something. Offer encodes the deck to a code and shows the code field and action buttons; Tell
 * hides both and shows only a heading and sentence. Offer and Tell share the deck, guidance and
 * encoded fields: Offer fills them and Tell clears them, and the copy and picture buttons do
 * nothing while those fields are empty. A picture goes from Renderer to Destination through a
 * callback, and each outcome is reported in the message label.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Sharing a deck: its code, copied to the clipboard for another player to import, and a
    /// picture of it, saved or copied where the device puts pictures. The same overlay tells the
    /// player how an import went.
    /// </summary>
    public sealed class DeckShareOverlay
    {
        public const string ShareTitle = "SHARE DECK";
        public const string CopyCodeWord = "COPY CODE";
        public const string SavePictureWord = "SAVE PICTURE";
        public const string CopyPictureWord = "COPY PICTURE";
        public const string CloseWord = "CLOSE";
        public const string CodeCopiedSentence = "The deck code is on your clipboard. Another player imports it from their deck list.";
        public const string DrawingSentence = "Drawing the deck picture…";
        public const string SavedSentence = "The deck picture was saved.";
        public const string CopiedSentence = "The deck picture is on your clipboard.";
        public const string PictureUnavailableSentence = "This device has nowhere to put a picture.";
        public const string PictureFailedSentence = "The deck picture could not be made.";

        private readonly Label title;
        private readonly Label message;
        private readonly TextField code;
        private readonly VisualElement actions;
        private DeckDocument deck;
        private DeckGuidance guidance;
        private string encoded;

        public DeckShareOverlay(VisualElement root)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            Root = new VisualElement { name = "deck-share" };
            Root.style.position = Position.Absolute;
            Root.style.left = 0;
            Root.style.top = 0;
            Root.style.right = 0;
            Root.style.bottom = 0;
            Root.style.alignItems = Align.Center;
            Root.style.justifyContent = Justify.Center;
            // Absolute position with all four edges at 0 makes the backdrop cover the whole root;
            // its alpha of 220 out of 255 leaves the menu faintly visible, and display None keeps
            // it hidden until Open.
            Root.style.backgroundColor = new StyleColor(new Color32(7, 4, 2, 220));
            Root.style.display = DisplayStyle.None;

            var panel = new VisualElement { name = "share-panel" };
            panel.AddToClassList("panel");
            panel.AddToClassList("panel--on-art");
            panel.style.width = 480;
            title = new Label { name = "share-title" };
            title.AddToClassList("t-display");
            title.AddToClassList("t-panel");
            panel.Add(title);
            message = new Label { name = "share-message" };
            message.AddToClassList("t-body");
            message.style.whiteSpace = WhiteSpace.Normal;
            panel.Add(message);
            code = new TextField { name = "share-code", isReadOnly = true };
            code.AddToClassList("field");
            panel.Add(code);

            actions = new VisualElement { name = "share-actions" };
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.justifyContent = Justify.FlexEnd;
            actions.Add(Button("share-copy-code", CopyCodeWord, "btn--primary", CopyCode));
            // Both picture buttons share Picture, and the flag chooses between copying to and
            // saving at Destination.
            actions.Add(Button("share-save-picture", SavePictureWord, "btn--glass", () => Picture(false)));
            actions.Add(Button("share-copy-picture", CopyPictureWord, "btn--glass", () => Picture(true)));
            panel.Add(actions);
            var close = Button("share-close", CloseWord, "btn--glass", Close);
            panel.Add(close);
            Root.Add(panel);
            root.Add(Root);
        }

        /// <summary>The overlay itself.</summary>
        public VisualElement Root { get; }

        /// <summary>Draws the deck's picture.</summary>
        public IDeckPictureRenderer Renderer { get; set; }

        /// <summary>Where the picture goes.</summary>
        public IImageDestination Destination { get; set; } = new NoImageDestination();

        /// <summary>The clipboard deck codes go through.</summary>
        public ITextClipboard Clipboard { get; set; } = new SystemTextClipboard();

        /// <summary>Whether the overlay is up.</summary>
        public bool Showing { get; private set; }

        /// <summary>The code of the deck on offer; null while nothing is offered.</summary>
        public string Code => encoded;

        /// <summary>Offers the deck to share: its code is shown and its picture may be made.</summary>
        public void Offer(DeckDocument offered, DeckGuidance guide)
        {
            // The deck and guidance are kept because Picture passes both to the renderer, and the
            // code is kept so CopyCode and Code need no new encoding.
            deck = offered ?? throw new ArgumentNullException(nameof(offered));
            guidance = guide ?? throw new ArgumentNullException(nameof(guide));
            encoded = DeckCode.Encode(deck, guidance);
            code.value = encoded;
            code.style.display = DisplayStyle.Flex;
            actions.style.display = DisplayStyle.Flex;
            Open(() => MenuWords.Say(ShareTitle), () => string.Empty);
        }

        /// <summary>Tells the player something, with nothing to share.</summary>
        public void Tell(Func<string> heading, Func<string> sentence)
        {
            // Clearing these makes Code read null and turns CopyCode and Picture into no-ops.
            deck = null;
            guidance = null;
            encoded = null;
            code.style.display = DisplayStyle.None;
            actions.style.display = DisplayStyle.None;
            Open(heading, sentence);
        }

        public void Close()
        {
            // Closing only hides the overlay; the deck and its code stay, so Code still returns
            // the last offered code.
            Showing = false;
            Root.style.display = DisplayStyle.None;
        }

        private void Open(Func<string> heading, Func<string> sentence)
        {
            // A null heading or sentence shows as empty text.
            MenuWords.Put(title, heading ?? (() => string.Empty));
            MenuWords.Put(message, sentence ?? (() => string.Empty));
            Showing = true;
            Root.style.display = DisplayStyle.Flex;
            // The overlay is brought to the front so it draws above siblings added to the same
            // root after it.
            Root.BringToFront();
        }

        private void CopyCode()
        {
            if (encoded == null) return;
            Clipboard.Write(encoded);
            MenuWords.Put(message, CodeCopiedSentence);
        }

        private void Picture(bool copy)
        {
            // Renderer starts null, and Destination can be set to null, so either missing reports
            // that no picture can be put anywhere.
            if (deck == null) return;
            if (Renderer == null || Destination == null)
            {
                MenuWords.Put(message, PictureUnavailableSentence);
                return;
            }
            // The name is read now because the callback may run after a Tell has cleared the deck
            // field.
            var name = deck.Name;
            MenuWords.Put(message, DrawingSentence);
            Renderer.Render(deck, guidance, result =>
            {
                // A render that fails returns no PNG; its Problem is logged and the player sees
                // only the failure sentence.
                if (result.Png == null)
                {
                    Debug.LogWarning("the deck picture was not drawn: " + result.Problem);
                    MenuWords.Put(message, PictureFailedSentence);
                    return;
                }
                var handed = copy ? Destination.Copy(result.Png) : Destination.Save(result.Png, name);
                // Saved and Copied each get their own sentence, Unavailable gets the
                // nowhere-to-put-it sentence, and any other handoff counts as failed.
                MenuWords.Put(message, handed == ImageHandoff.Saved ? SavedSentence
                    : handed == ImageHandoff.Copied ? CopiedSentence
                    : handed == ImageHandoff.Unavailable ? PictureUnavailableSentence
                    : PictureFailedSentence);
            });
        }

        /// <summary>
        /// Every button shares the base btn class plus one kind class, and its word sits in a
        /// styled label inside it.
        /// </summary>
        private static Button Button(string name, string word, string kind, Action clicked)
        {
            var button = new Button(clicked) { name = name };
            button.AddToClassList("btn");
            button.AddToClassList(kind);
            var label = new Label();
            MenuWords.Put(label, word);
            label.AddToClassList("btn__label");
            label.AddToClassList("t-display");
            button.Add(label);
            return button;
        }
    }
}
