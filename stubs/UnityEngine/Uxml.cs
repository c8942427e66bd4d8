// Stands in for the Unity engine: UXML view files read into element trees, and the host's input to elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>A parsed .uxml file: Template declarations, Instance uses, elements by tag, name, class, text and inline style.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        XElement rootNode;
        string folder = "";
        readonly Dictionary<string, VisualTreeAsset> templates = new Dictionary<string, VisualTreeAsset>();

        internal static VisualTreeAsset FromFile(string path)
        {
            var full = Path.GetFullPath(path);
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(full);
            asset.folder = Path.GetDirectoryName(full);
            asset.rootNode = XDocument.Load(full).Root;
            foreach (var t in asset.rootNode.Elements().Where(e => e.Name.LocalName == "Template"))
            {
                var src = (string)t.Attribute("src") ?? (string)t.Attribute("path") ?? "";
                var q = src.IndexOfAny(new[] { '?', '#' }); if (q >= 0) src = src.Substring(0, q);
                src = Uri.UnescapeDataString(src);
                if (src.StartsWith("project://database/")) src = "/" + src.Substring("project://database/".Length);
                var file = src.StartsWith("/") ? Path.Combine(Badlands.Stubs.UnityHost.ProjectFolder ?? asset.folder, src.TrimStart('/')) : Path.Combine(asset.folder, src);
                if (!File.Exists(file)) file = Path.Combine(asset.folder, Path.GetFileName(src));
                var key = (string)t.Attribute("name") ?? Path.GetFileNameWithoutExtension(src);
                if (File.Exists(file)) asset.templates[key] = FromFile(file);
                else Debug.LogWarning($"UXML template '{key}' not found at {src} (from {full})");
            }
            return asset;
        }

        public TemplateContainer Instantiate() => Instantiate(null);
        public TemplateContainer Instantiate(string bindingPath)
        {
            var c = new TemplateContainer(name) { templateSource = this, bindingPath = bindingPath };
            CloneTree(c);
            return c;
        }
        public TemplateContainer CloneTree() => Instantiate();
        public void CloneTree(VisualElement target) => CloneTree(target, out _, out _);
        public void CloneTree(VisualElement target, out int firstElementIndex, out int elementAddedCount)
        {
            firstElementIndex = target.childCount; elementAddedCount = 0;
            if (rootNode == null) return;
            foreach (var node in rootNode.Elements()) { var made = Build(node); if (made != null) { target.Add(made); elementAddedCount++; } }
        }

        static readonly Dictionary<string, Type> Known = new[]
        {
            typeof(VisualElement), typeof(Label), typeof(Button), typeof(TextField), typeof(Toggle), typeof(Slider), typeof(SliderInt), typeof(DropdownField),
            typeof(ScrollView), typeof(Image), typeof(TemplateContainer), typeof(TextElement), typeof(Scroller), typeof(BindableElement)
        }.ToDictionary(t => t.Name);

        VisualElement Build(XElement node)
        {
            var tag = node.Name.LocalName;
            // Style and AttributeOverrides children are dropped here, so no stylesheet is attached
            // and no inner element of an instanced template has its attributes overridden. Unity
            // attaches a Style's stylesheet to the enclosing element and applies the overrides to
            // the template's elements.
            if (tag == "Template" || tag == "Style" || tag == "AttributeOverrides") return null;
            VisualElement e;
            if (tag == "Instance")
            {
                var key = (string)node.Attribute("template") ?? "";
                var c = new TemplateContainer(key);
                if (templates.TryGetValue(key, out var t)) { c.templateSource = t; t.CloneTree(c); }
                else Debug.LogWarning($"UXML instance of unknown template '{key}' in {name}");
                e = c;
            }
            else e = Create(tag, node.Name.NamespaceName);
            Apply(e, node);
            foreach (var child in node.Elements()) { var k = Build(child); if (k != null) e.Add(k); }
            return e;
        }
        static VisualElement Create(string tag, string ns)
        {
            if (Known.TryGetValue(tag, out var known) && (string.IsNullOrEmpty(ns) || ns.StartsWith("UnityEngine.UIElements") || ns.StartsWith("UnityEditor"))) return (VisualElement)Activator.CreateInstance(known);
            var full = string.IsNullOrEmpty(ns) || ns.StartsWith("UnityEngine.UIElements") ? tag : ns + "." + tag;
            var type = FindType(full) ?? FindType(tag);
            if (type != null) return (VisualElement)Activator.CreateInstance(type, true);
            if (Known.TryGetValue(tag, out known)) return (VisualElement)Activator.CreateInstance(known);
            Debug.LogWarning($"UXML element type '{full}' is unknown; a VisualElement stands in.");
            return new VisualElement();
        }
        static readonly Dictionary<string, Type> found = new Dictionary<string, Type>();
        static Type FindType(string name)
        {
            if (found.TryGetValue(name, out var t)) return t;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types; try { types = a.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray(); }
                t = types.FirstOrDefault(x => typeof(VisualElement).IsAssignableFrom(x) && !x.IsAbstract && (x.FullName == name || (!name.Contains('.') && x.Name == name)) && x.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);
                if (t != null) break;
            }
            return found[name] = t;
        }

        static void Apply(VisualElement e, XElement node)
        {
            foreach (var a in node.Attributes())
            {
                if (a.IsNamespaceDeclaration) continue;
                var key = a.Name.LocalName; var v = a.Value;
                switch (key)
                {
                    case "name": e.name = v; break;
                    case "class": foreach (var c in v.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); break;
                    case "style": InlineStyleParser.Apply(e, v); break;
                    case "tooltip": e.tooltip = v; break;
                    case "picking-mode": e.pickingMode = v.Equals("Ignore", StringComparison.OrdinalIgnoreCase) ? PickingMode.Ignore : PickingMode.Position; break;
                    case "focusable": e.focusable = Bool(v); break;
                    case "tabindex": e.tabIndex = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "enabled": e.SetEnabled(Bool(v)); break;
                    case "template": break;
                    case "text" when e is TextElement t: t.text = v; break;
                    case "text" when e is Toggle tg: tg.text = v; break;
                    case "label" when e is BaseField<string> || e is BaseField<bool> || e is BaseField<float> || e is BaseField<int>: SetProp(e, "label", v); break;
                    case "value" when e is TextField tf: tf.SetValueWithoutNotify(v); break;
                    case "value" when e is Toggle tv: tv.SetValueWithoutNotify(Bool(v)); break;
                    case "value" when e is Slider sv: sv.SetValueWithoutNotify(float.Parse(v, CultureInfo.InvariantCulture)); break;
                    case "value" when e is DropdownField dv: dv.SetValueWithoutNotify(v); break;
                    case "choices" when e is DropdownField dc: dc.choices = v.Split(',').Select(x => x.Trim()).ToList(); break;
                    case "password": if (e is TextField pf) pf.isPasswordField = Bool(v); break;
                    case "multiline": if (e is TextField mf) mf.multiline = Bool(v); break;
                    case "readonly": case "is-read-only": if (e is TextField rf) rf.isReadOnly = Bool(v); break;
                    case "max-length": if (e is TextField lf) lf.maxLength = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "mode" when e is ScrollView sm: sm.mode = (ScrollViewMode)Enum.Parse(typeof(ScrollViewMode), v, true); break;
                    case "placeholder-text": if (e is TextField ph) ph.textEdition.placeholder = v; break;
                    default: SetProp(e, key, v); break;
                }
            }
        }
        static bool Bool(string v) => v.Equals("true", StringComparison.OrdinalIgnoreCase);
        // Any other attribute sets the writable property of the same name (dashes dropped), as custom elements declare them.
        static void SetProp(VisualElement e, string key, string v)
        {
            var want = key.Replace("-", "");
            var p = e.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(x => x.CanWrite && string.Equals(x.Name, want, StringComparison.OrdinalIgnoreCase));
            if (p == null) return;
            try
            {
                var t = p.PropertyType; object val;
                if (t == typeof(string)) val = v;
                else if (t.IsEnum) val = Enum.Parse(t, v.Replace("-", ""), true);
                else if (t == typeof(bool)) val = Bool(v);
                else val = Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
                p.SetValue(e, val);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException || ex is TargetInvocationException) { }
        }
    }

    /// <summary>Reads "prop: value; ..." into inline style: lengths (px, %), numbers, colours, keywords and enums.</summary>
    static class InlineStyleParser
    {
        internal static void Apply(VisualElement e, string css)
        {
            foreach (var decl in css.Split(';'))
            {
                var i = decl.IndexOf(':'); if (i < 0) continue;
                var prop = decl.Substring(0, i).Trim(); var val = decl.Substring(i + 1).Trim();
                // A dashed name becomes camel case by capitalising every word after the first, so
                // "flex-direction" gives flexDirection. A "-unity-" name starts with an empty
                // word, so "-unity-text-align" gives UnityTextAlign. That matches no IStyle
                // property, so it is skipped, while Unity applies it.
                var name = string.Concat(prop.Split('-').Select((w, k) => k == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1)));
                var p = typeof(IStyle).GetProperty(name);
                // Only StyleLength, StyleFloat, StyleColor and StyleEnum properties are set here.
                // Any other kind, such as a background image, a font, a translate or a StyleInt,
                // is skipped without notice, as is any value that fails to parse. Unity reads the
                // full inline USS.
                if (p == null) continue;
                var t = p.PropertyType;
                object v = null;
                if (t == typeof(StyleLength)) v = Len(val);
                else if (t == typeof(StyleFloat)) { if (float.TryParse(val.TrimEnd('p', 'x'), NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) v = new StyleFloat(f); }
                else if (t == typeof(StyleColor)) { if (ColorUtility.TryParseHtmlString(val, out var c)) v = new StyleColor(c); }
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(StyleEnum<>))
                {
                    var et = t.GetGenericArguments()[0];
                    var pick = Enum.GetNames(et).FirstOrDefault(n => string.Equals(n, val.Replace("-", ""), StringComparison.OrdinalIgnoreCase) || (val == "none" && n == "None") || (val == "flex" && n == "Flex"));
                    if (pick != null) v = Activator.CreateInstance(t, Enum.Parse(et, pick));
                }
                if (v != null) p.SetValue(e.style, v);
            }
        }
        static StyleLength? Len(string v)
        {
            if (v == "auto") return new StyleLength(StyleKeyword.Auto);
            var pct = v.EndsWith("%"); var num = v.TrimEnd('%').Replace("px", "");
            if (!float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return null;
            return new StyleLength(pct ? Length.Percent(f) : new Length(f));
        }
    }

    /// <summary>What the host does to an element: a click, typing, a key, a pointer event.</summary>
    static class Simulate
    {
        static Vector2 lastPointer;
        internal static void SimulateClick(this VisualElement e)
        {
            var at = e.worldBound.center; lastPointer = at;
            UnityEngine.InputSystem.Mouse.current.position.value = new Vector2(at.x, Screen.height - at.y);
            var focus = e; while (focus != null && !focus.canGrabFocus) focus = focus.hierarchy.parent;
            Dispatch.Send(e, new PointerDownEvent { position = at, clickCount = 1, pressedButtons = 1 });
            focus?.Focus();
            var up = PointerCaptureHelper.Capturing(PointerId.mousePointerId) as VisualElement ?? e;
            Dispatch.Send(up, new PointerUpEvent { position = at, clickCount = 1 });
            up.ReleasePointer(PointerId.mousePointerId);
            Dispatch.Send(e, new ClickEvent { position = at, clickCount = 1 });
        }
        internal static void SimulateType(this VisualElement e, string text)
        {
            e.Focus();
            if (e is TextField f) f.value = text;
            else if (e.Q<TextField>() is TextField inner) inner.value = text;
            else if (e is INotifyValueChanged<string> n) n.value = text;
            else throw new InvalidOperationException($"'{e.name}' takes no text.");
        }
        internal static void SimulateKey(this VisualElement e, KeyCode key, bool shift)
        {
            var mods = shift ? EventModifiers.Shift : EventModifiers.None;
            var ch = key == KeyCode.Return || key == KeyCode.KeypadEnter ? '\n' : key == KeyCode.Tab ? '\t' : key >= KeyCode.A && key <= KeyCode.Z ? (char)('a' + (key - KeyCode.A)) : '\0';
            Dispatch.Send(e, new KeyDownEvent { keyCode = key, modifiers = mods });
            if (ch != '\0') Dispatch.Send(e, new KeyDownEvent { character = ch, modifiers = mods });
            Dispatch.Send(e, new KeyUpEvent { keyCode = key, modifiers = mods });
            switch (key)
            {
                case KeyCode.Return: case KeyCode.KeypadEnter: case KeyCode.Space: Dispatch.Send(e, new NavigationSubmitEvent { modifiers = mods }); break;
                case KeyCode.Escape: Dispatch.Send(e, new NavigationCancelEvent { modifiers = mods }); break;
                case KeyCode.Tab: Dispatch.Send(e, NavigationMoveEvent.GetPooled(shift ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next, mods)); break;
                case KeyCode.LeftArrow: Dispatch.Send(e, NavigationMoveEvent.GetPooled(new Vector2(-1, 0))); break;
                case KeyCode.RightArrow: Dispatch.Send(e, NavigationMoveEvent.GetPooled(new Vector2(1, 0))); break;
                case KeyCode.UpArrow: Dispatch.Send(e, NavigationMoveEvent.GetPooled(new Vector2(0, 1))); break;
                case KeyCode.DownArrow: Dispatch.Send(e, NavigationMoveEvent.GetPooled(new Vector2(0, -1))); break;
            }
        }
        internal static void SimulatePointer(this VisualElement e, string kind)
        {
            var at = e.worldBound.center; var delta = at - lastPointer; lastPointer = at;
            EventBase ev;
            switch (kind)
            {
                case "down": ev = new PointerDownEvent { position = at, clickCount = 1, pressedButtons = 1 }; break;
                case "up": ev = new PointerUpEvent { position = at, clickCount = 1 }; break;
                case "move": ev = new PointerMoveEvent { position = at, deltaPosition = delta }; break;
                case "enter": ev = new PointerEnterEvent { position = at }; break;
                case "leave": ev = new PointerLeaveEvent { position = at }; break;
                case "over": ev = new PointerOverEvent { position = at }; break;
                case "cancel": ev = new PointerCancelEvent { position = at }; break;
                default: throw new ArgumentException($"Unknown pointer event '{kind}'.");
            }
            Dispatch.Send(PointerCaptureHelper.Capturing(PointerId.mousePointerId) as VisualElement ?? e, ev);
        }
    }
}
