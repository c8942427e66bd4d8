/*
 * Holds one step of a guide: the interface elements it points at, a title, and a body with an
 * optional touch-specific body. The two shorter constructors both lead to the array one, so a
 * single element becomes a one-item list and a null element becomes an empty list.
 */
using System;
using System.Collections.Generic;

namespace Badlands.Unity.Menus
{
    public sealed class GuideStep
    {
        public GuideStep(string element, string title, string body) : this(element, title, body, null)
        {
        }

        public GuideStep(string element, string title, string body, string touchBody)
            : this(element == null ? Array.Empty<string>() : new[] { element }, title, body, touchBody)
        {
        }

        public GuideStep(string[] elements, string title, string body, string touchBody)
        {
            Elements = elements ?? throw new ArgumentNullException(nameof(elements));
            Title = title ?? throw new ArgumentNullException(nameof(title));
            Body = body ?? throw new ArgumentNullException(nameof(body));
            TouchBody = touchBody;
        }

        /// <summary>
        /// Null when the step points at nothing, as when the single-element constructor was given a
        /// null element.
        /// </summary>
        public string Element => Elements.Count > 0 ? Elements[0] : null;
        public IReadOnlyList<string> Elements { get; }
        public string Title { get; }
        public string Body { get; }
        public string TouchBody { get; }

        // The touch body when the player is on touch and the step has one, else the body.
        public string BodyOn(bool touch) => touch && TouchBody != null ? TouchBody : Body;
    }
}
