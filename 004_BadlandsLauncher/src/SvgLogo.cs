using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace Badlands.Launcher
{
    /// <summary>
    /// The launcher's logo, drawn from the SVG the brand system ships.
    /// </summary>
    /// <remarks>
    /// The reader is not a renderer: it walks the handful of elements the brand
    /// artwork is made of - paths, polygons, groups and the clip paths the mask
    /// joins - and refuses anything else rather than guess at it, so a redesigned
    /// logo fails loudly instead of drawing half a willow.
    /// </remarks>
    internal sealed class SvgLogo
    {
        public const string Resource = "logo.svg";

        private readonly List<Shape> shapes = new List<Shape>();

        private SvgLogo(RectangleF viewBox) => ViewBox = viewBox;

        public RectangleF ViewBox { get; }
        public int ShapeCount => shapes.Count;

        public static SvgLogo Embedded()
        {
            using (var svg = typeof(SvgLogo).Assembly.GetManifestResourceStream(Resource)
                ?? throw new InvalidOperationException("The launcher was built without " + Resource + "."))
                return Read(svg);
        }

        public static SvgLogo Read(Stream svg)
        {
            // With no resolver, external entities and DTDs the file names are not fetched.
            var document = new XmlDocument { XmlResolver = null };      // a brand file names no other
            document.Load(svg);
            var root = document.DocumentElement;

            var viewBox = Numbers(root.GetAttribute("viewBox"));
            if (viewBox.Length != 4)
                throw new FormatException("The logo has no viewBox.");

            var logo = new SvgLogo(new RectangleF(viewBox[0], viewBox[1], viewBox[2], viewBox[3]));

            var clips = new Dictionary<string, RectangleF[]>();
            // This takes clip paths from anywhere in the document, defs included. A repeated id
            // keeps the last one, and only rect children are read.
            foreach (XmlElement clip in root.GetElementsByTagName("clipPath"))
            {
                var rectangles = new List<RectangleF>();
                foreach (XmlElement r in clip.GetElementsByTagName("rect"))
                    rectangles.Add(new RectangleF(Float(r, "x"), Float(r, "y"), Float(r, "width"), Float(r, "height")));
                clips[clip.GetAttribute("id")] = rectangles.ToArray();
            }

            logo.Walk(root, null, "#000", clips);                  /* SVG's own default fill */
            return logo;
        }

        /// <summary>Draws the logo into a box, keeping its proportions and centring it.</summary>
        public void Draw(Graphics g, RectangleF into)
        {
            // The smaller ratio fits the whole viewBox. Example: a 100x50 box into 200x200 gives
            // scale 2, with 50 units of margin above and below.
            var scale = Math.Min(into.Width / ViewBox.Width, into.Height / ViewBox.Height);
            var offsetX = into.X + (into.Width - ViewBox.Width * scale) / 2f;
            var offsetY = into.Y + (into.Height - ViewBox.Height * scale) / 2f;

            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;              /* presentation only; geometry unaffected */
            g.TranslateTransform(offsetX, offsetY);
            g.ScaleTransform(scale, scale);
            // Transforms compose in reverse, so points are first shifted to the viewBox origin,
            // then scaled, then offset.
            g.TranslateTransform(-ViewBox.X, -ViewBox.Y);

            foreach (var shape in shapes)
            {
                Region before = null;
                if (shape.Clip != null)
                {
                    // The previous clip is saved so that each shape's clip applies only to that
                    // shape.
                    before = g.Clip;
                    // The region starts empty and the clip rectangles are unioned onto it. It is
                    // then intersected with whatever clip was already in force.
                    var clip = new Region(RectangleF.Empty);
                    foreach (var r in shape.Clip) clip.Union(r);
                    g.SetClip(clip, CombineMode.Intersect);
                }
                using (var brush = new SolidBrush(shape.Fill))
                    g.FillPath(brush, shape.Path);
                if (before != null)
                    g.Clip = before;
            }

            g.Restore(state);
        }

        private void Walk(XmlElement element, RectangleF[] clip, string fill, Dictionary<string, RectangleF[]> clips)
        {
            foreach (var node in element.ChildNodes)
            {
                if (!(node is XmlElement child)) continue;

                var style = Style(child);
                // A child inherits its parent's clip unless it names its own. Its own clip
                // replaces the inherited one; the two are not intersected.
                var childClip = clip;
                if (style.TryGetValue("clip-path", out var reference))
                {
                    var id = Regex.Match(reference, @"^url\(#([^)]+)\)$");
                    if (!id.Success || !clips.TryGetValue(id.Groups[1].Value, out childClip))
                        throw new FormatException("The logo clips to " + reference + ", which it does not define.");
                }
                // A child's fill, like its clip, is its parent's unless it names its own.
                var childFill = style.TryGetValue("fill", out var own) ? own : fill;

                switch (child.LocalName)
                {
                    case "defs": break;                                 /* read where it is referenced */
                    case "clipPath": break;
                    case "metadata": break;                             /* what it says about itself */
                    case "g": Walk(child, childClip, childFill, clips); break;
                    case "path": Add(PathOf(child.GetAttribute("d")), childFill, childClip); break;
                    case "polygon": Add(PolygonOf(child.GetAttribute("points")), childFill, childClip); break;
                    default: throw new FormatException("The logo draws a <" + child.LocalName + ">, which the launcher does not read.");
                }
            }
        }

        private void Add(GraphicsPath path, string fill, RectangleF[] clip)
        {
            // A shape with no fill draws nothing, so its path is disposed here, since no Shape
            // will own it.
            if (fill == "none") { path.Dispose(); return; }
            shapes.Add(new Shape(path, ColorOf(fill), clip));
        }

        private static GraphicsPath PolygonOf(string points)
        {
            var numbers = Numbers(points);
            var path = new GraphicsPath(FillMode.Winding);
            // An odd trailing number is dropped by the integer division.
            var vertices = new PointF[numbers.Length / 2];
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = new PointF(numbers[2 * i], numbers[2 * i + 1]);
            path.AddPolygon(vertices);
            return path;
        }

        // Lower case relative, upper case to an absolute point - the two forms the
        // brand file mixes freely. Arcs are refused, and so is anything unspecified:
        // a redesigned logo should fail loudly, not draw half a willow.
        internal static GraphicsPath PathOf(string d)
        {
            var path = new GraphicsPath(FillMode.Winding);
            var tokens = Token.Matches(d);
            var at = 0;

            float Next()
            {
                // A letter where a number is due counts as a missing number, so a truncated
                // segment fails instead of borrowing the next command.
                if (at >= tokens.Count || char.IsLetter(tokens[at].Value[0]))
                    throw new FormatException("The logo's path data ends where a number was due: " + d);
                return float.Parse(tokens[at++].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            char command = ' ';
            var current = PointF.Empty;          /* the absolute pen */
            var start = PointF.Empty;            /* where the current figure opened */
            var control = PointF.Empty;          /* the last curve's second handle, for S */
            var previous = ' ';                 /* the command before, for S */

            while (at < tokens.Count)
            {
                if (char.IsLetter(tokens[at].Value[0]))
                    command = tokens[at++].Value[0];
                else if (command == ' ')
                    throw new FormatException("The logo's path data starts with a number: " + d);

                var relative = char.IsLower(command);
                // For relative commands, the pen position is taken once per segment, before any of
                // that segment's numbers are added.
                var origin = relative ? current : PointF.Empty;   /* every coordinate this adds to, whatever it adds it to */

                switch (char.ToUpperInvariant(command))
                {
                    case 'M':
                        path.StartFigure();
                        current = new PointF(origin.X + Next(), origin.Y + Next());
                        start = current;
                        // Later pairs after a move are lines, keeping the move's relative or
                        // absolute case.
                        command = relative ? 'l' : 'L';          /* coordinate pairs after a move are lines */
                        break;
                    case 'L':
                    {
                        var to = new PointF(origin.X + Next(), origin.Y + Next());
                        path.AddLine(current, to);
                        current = to;
                        break;
                    }
                    case 'H':
                    {
                        // H and V change one axis only, so they use current rather than origin for
                        // the other axis.
                        var to = new PointF((relative ? current.X : 0f) + Next(), current.Y);
                        path.AddLine(current, to);
                        current = to;
                        break;
                    }
                    case 'V':
                    {
                        var to = new PointF(current.X, (relative ? current.Y : 0f) + Next());
                        path.AddLine(current, to);
                        current = to;
                        break;
                    }
                    case 'C':
                    {
                        var c1 = new PointF(origin.X + Next(), origin.Y + Next());
                        var c2 = new PointF(origin.X + Next(), origin.Y + Next());
                        var to = new PointF(origin.X + Next(), origin.Y + Next());
                        path.AddBezier(current, c1, c2, to);
                        control = c2;
                        current = to;
                        break;
                    }
                    case 'S':
                    {
                        // The first handle is mirrored only after C or S; otherwise it sits on the
                        // pen. Example: pen (10,10) and last handle (8,6) give (12,14).
                        var c1 = "CcSs".IndexOf(previous) >= 0
                            ? new PointF(2 * current.X - control.X, 2 * current.Y - control.Y)   /* mirror; absolute from here on */
                            : current;
                        var c2 = new PointF(origin.X + Next(), origin.Y + Next());
                        var to = new PointF(origin.X + Next(), origin.Y + Next());
                        path.AddBezier(current, c1, c2, to);
                        control = c2;
                        current = to;
                        break;
                    }
                    case 'Z':
                        path.CloseFigure();
                        if (at < tokens.Count && !char.IsLetter(tokens[at].Value[0]))
                            throw new FormatException("The logo's path data has a number after a close: " + d);
                        // After Z the pen returns to where the figure opened, so a following
                        // relative command measures from there.
                        current = start;
                        break;
                    default:
                        throw new FormatException("The logo's path uses '" + command + "', which the launcher does not read.");
                }

                previous = command;
            }

            return path;
        }

        private static Dictionary<string, string> Style(XmlElement element)
        {
            var style = new Dictionary<string, string>();
            foreach (var declaration in element.GetAttribute("style").Split(';'))
            {
                var colon = declaration.IndexOf(':');
                if (colon > 0)
                    style[declaration.Substring(0, colon).Trim()] = declaration.Substring(colon + 1).Trim();
            }
            // A presentation attribute overrides the same property from style here.
            foreach (var presentation in new[] { "fill", "clip-path" })
            {
                if (element.HasAttribute(presentation))
                    style[presentation] = element.GetAttribute(presentation);   /* the presentation form SVG also means */
            }
            return style;
        }

        private static Color ColorOf(string hex)
        {
            var match = Regex.Match(hex, @"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$");
            if (!match.Success)
                throw new FormatException("The logo fills with " + hex + ", which is not a #rgb or #rrggbb colour.");

            var digits = match.Groups[1].Value;
            // Short form is expanded: "#f80" becomes "ff8800".
            if (digits.Length == 3) digits = string.Concat(digits.Select(c => new string(c, 2)));
            var value = int.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb(255, (value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }

        private static float Float(XmlElement element, string attribute)
            => float.Parse(element.GetAttribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture);

        private static float[] Numbers(string text)
            => Token.Matches(text).Cast<Match>()
                .Select(m => float.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture))
                .ToArray();

        /// <summary>
        /// A letter, or a number SVG could have written - integer or decimal, signed,
        /// with an exponent. The minus sign counts as the separator it is in "2.5-1",
        /// and a leading dot as the point it is in ".79".
        /// </summary>
        private static readonly Regex Token = new Regex(@"[A-Za-z]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");

        /// <summary>One filled area, and the viewBox-rectangles it is clipped to.</summary>
        private sealed class Shape
        {
            public Shape(GraphicsPath path, Color fill, RectangleF[] clip) { Path = path; Fill = fill; Clip = clip; }
            public GraphicsPath Path { get; }
            public Color Fill { get; }
            public RectangleF[] Clip { get; }
        }
    }
}
