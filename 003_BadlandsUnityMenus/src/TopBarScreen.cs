using System;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One screen wired to the one top bar every panel carries.
    ///
    /// The bar is a single component, TopBar.uxml, with a label 'title' and a button 'back'. A
    /// screen builds its bar once and gives it its own title and its own back step.
    /// </summary>
    public sealed class TopBarScreen
    {
        private readonly Func<bool> back;

        public TopBarScreen(VisualElement root, string title, Func<bool> back)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            // The back step is checked here so that a click on the arrow never meets a null
            // delegate.
            this.back = back ?? throw new ArgumentNullException(nameof(back));

            Bar = root.Q("topbar");
            Title = root.Q<Label>("title");
            Back = root.Q<Button>("back");

            // Bar is not part of this check, so it may be null while the title and back arrow are
            // present.
            if (Title == null || Back == null)
            {
                // Every screen gets the one bar from TopBar.uxml. A build without it would lose the
                // back arrow and the title silently: fail at the seam instead.
                throw new InvalidOperationException(
                    "a screen given a TopBarScreen has no TopBar: components/TopBar.uxml names a " +
                    "label 'title' and a button 'back'");
            }

            MenuWords.Put(Title, title);
            // The button's clicked event has no return value, so the bool from the back step is
            // dropped on a click.
            Back.clicked += GoBack;
        }

        /// <summary>The top bar element of the screen.</summary>
        public VisualElement Bar { get; }

        /// <summary>The title label.</summary>
        public Label Title { get; }

        /// <summary>The back arrow.</summary>
        public Button Back { get; }

        /// <summary>
        /// Runs the screen's back step.
        /// </summary>
        public void GoBack() => back();
    }
}
