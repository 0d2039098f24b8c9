// Stand-in for the Unity engine (host program): the player's scene loading (Fill), Instantiate,
// and the commands a user types instead of using the mouse: show, click, type, clear, pick,
// toggle, focus, wait, quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Player
    {
        private const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // ---- Scene loading ----

        /// <summary>
        /// The scene loader's part: every null serialized field of an engine type, on root and
        /// below, gets a new child named after the field carrying that component (then filled in
        /// turn). Views get a Canvas; a Button comes with an Image and a "Text" child; a field
        /// named "...prefab..." gets a detached object instead.
        /// </summary>
        public static void Fill(GameObject root)
        {
            // Unity's scene loading adds no components and leaves an unassigned serialized
            // reference null. This stub instead adds a Canvas to view objects and creates objects
            // for null fields, so references that would be null in Unity are set here.
            if (root.components.Any(c => IsView(c.GetType())) && root.GetComponent<Canvas>() == null) root.AddComponent<Canvas>();
            foreach (var c in root.components.ToArray()) FillFields(c);
            foreach (var child in root.transform.children.ToArray()) Fill(child.gameObject);
        }

        private static bool IsView(Type t) => t != null && (t.Name == "StateViewBase" || IsView(t.BaseType));

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Delegate).IsAssignableFrom(f.FieldType) &&
                        (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        yield return f;
        }

        private static void FillFields(Component c)
        {
            foreach (var f in SerializedFields(c.GetType()))
            {
                var type = f.FieldType;
                if (f.GetValue(c) != null || type.IsAbstract || type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type)) continue;
                var go = NewDetached(f.Name);
                Object value = go;
                if (typeof(Transform).IsAssignableFrom(type)) value = go.transform;
                else if (type != typeof(GameObject))
                {
                    if (typeof(Button).IsAssignableFrom(type)) go.AddComponent<Image>();
                    value = go.AddComponent(type);
                    if (value is Button) Attach(NewDetached("Text"), go.transform).AddComponent<Text>();
                }
                Fill(go);
                if (f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) < 0) Attach(go, c.transform);
                f.SetValue(c, value);
            }
        }

        private static GameObject NewDetached(string name) => new GameObject(name) { detached = true };

        private static GameObject Attach(GameObject g, Transform parent)
        {
            g.detached = false;
            g.transform.SetParent(parent);
            return g;
        }

        // ---- Instantiate ----

        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unity's Object.Instantiate also copies other Object kinds, such as a
            // ScriptableObject. This one throws ArgumentException for anything but a game object
            // or component. It also runs Fill on the copy, which Unity doesn't, so null fields of
            // the clone get new objects.
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only game objects and components can be instantiated here.");
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            Fill(copy);
            copy.name = source.name + "(Clone)";
            copy.clone = true;
            Attach(copy, parent);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var g = NewDetached(source.name);
            g.SetActive(source.activeSelf);
            map[source] = g;
            foreach (var c in source.components)
            {
                var copy = g.AddComponent(c.GetType());
                map[c] = copy;
                if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
            }
            foreach (var child in source.transform.children) Attach(CloneTree(child.gameObject, map), g.transform);
            return g;
        }

        /// <summary>Serialized fields: references inside the copied hierarchy point at the copies; lists are copied.</summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType()))
            {
                var v = f.GetValue(from);
                if (v is Object o && map.TryGetValue(o, out var mine)) v = mine;
                else if (v is Array a) v = a.Clone();
                else if (v is IList && f.FieldType.IsGenericType) v = Activator.CreateInstance(f.FieldType, v);
                f.SetValue(to, v);
            }
        }

        // ---- Paths ----

        private static IEnumerable<GameObject> Roots =>
            objects.Where(o => !o.destroyed && !o.detached && o.transform.parent is null).ToArray();

        /// <summary>
        /// The object at a path: names joined by "/" from a child of a root; a number is the
        /// parent's child at that index. Null when there is none.
        /// </summary>
        public static GameObject Find(string path)
        {
            var segments = (path ?? "").Trim().Trim('/').Split('/');
            foreach (var root in Roots)
                if (Walk(root.transform, segments, 0) is GameObject g) return g;
            return null;
        }

        private static GameObject Walk(Transform t, string[] segments, int i)
        {
            for (; t != null && i < segments.Length; i++)
                t = int.TryParse(segments[i], out var n)
                    ? (n >= 0 && n < t.childCount ? t.GetChild(n) : null)
                    : t.children.FirstOrDefault(c => c.gameObject.name == segments[i]);
            return t?.gameObject;
        }

        /// <summary>A clone, or a name its siblings share, is named by its index.</summary>
        private static string Segment(GameObject g)
        {
            var siblings = g.transform.parent.children;
            return g.clone || int.TryParse(g.name, out _) || siblings.Count(s => s.gameObject.name == g.name) > 1
                ? siblings.IndexOf(g.transform).ToString(CultureInfo.InvariantCulture)
                : g.name;
        }

        // ---- Commands ----

        private static void Command(string line)
        {
            line = line.TrimStart();
            if (line.Length == 0) return;
            var words = line.Split(' ', 3);
            string Arg(int i) => i < words.Length ? words[i] : "";
            try
            {
                switch (words[0])
                {
                    case "show": Show(); break;
                    case "click": Click(Arg(1)); break;
                    case "type":
                        if (Arg(2).Length == 0) break;
                        Use<InputField>(Arg(1), "type into", f => { foreach (var ch in Arg(2)) f.Type(ch); },
                                        tmp: f => f.text += Arg(2));
                        break;
                    case "clear": Use<InputField>(Arg(1), "clear", f => f.text = "", tmp: f => f.text = ""); break;
                    case "toggle": Use<Toggle>(Arg(1), "toggle", t => t.isOn = !t.isOn); break;
                    case "pick":
                        Use<Dropdown>(Arg(1), "pick from", d =>
                        {
                            if (int.TryParse(Arg(2), out var n) && n >= 0 && n < d.options.Count) d.value = n;
                            else Print($"{Arg(1)} has no option '{Arg(2)}'");
                        });
                        break;
                    case "focus":
                        var focus = bool.Parse(Arg(1));
                        foreach (var b in behaviours.ToArray()) if (b.isActiveAndEnabled) Send(b, "OnApplicationFocus", focus);
                        break;
                    case "wait":
                        var end = clock.Elapsed.TotalSeconds + double.Parse(Arg(1), CultureInfo.InvariantCulture);
                        while (clock.Elapsed.TotalSeconds < end && !quitRequested) { Thread.Sleep(16); Frame(); }
                        break;
                    case "quit": quitRequested = true; break;
                    default: Print($"Unknown command: {words[0]}"); break;
                }
            }
            catch (FormatException) { Print($"Bad argument: {line}"); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Finds the object and its T (or TMP_InputField), and says why it cannot be used.</summary>
        private static void Use<T>(string path, string verb, Action<T> act, Action<TMP_InputField> tmp = null) where T : Selectable
        {
            var g = Find(path);
            var target = g == null ? null : (Selectable)g.GetComponent<T>() ?? (tmp != null ? g.GetComponent<TMP_InputField>() : null);
            if (target == null) Print(g == null ? $"Not found: {path}" : $"Cannot {verb} {path}: no {typeof(T).Name} there");
            else if (!target.isActiveAndEnabled) Print($"{path} is inactive");
            else if (!target.interactable) Print($"{path} is not interactable");
            else if (Blocked(g)) Print($"{path} is blocked (CanvasGroup.blocksRaycasts is off)");
            else if (target is T t) act(t);
            else tmp((TMP_InputField)target);
        }

        private static void Click(string path)
        {
            var g = Find(path);
            if (g == null) { Print($"Not found: {path}"); return; }
            var handlers = g.components.OfType<IPointerClickHandler>().ToArray();
            if (g.GetComponent<Button>() == null && handlers.Length > 0)
            {
                if (!g.activeInHierarchy) Print($"{path} is inactive");
                else foreach (var h in handlers) h.OnPointerClick(new PointerEventData());
                return;
            }
            Use<Button>(path, "click", b => b.onClick.Invoke());
        }

        private static bool Blocked(GameObject g)
        {
            for (var t = g.transform; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup cg && cg.enabled && !cg.blocksRaycasts) return true;
            return false;
        }

        // ---- show ----

        /// <summary>Prints each active object under enabled canvases that has a text, field, dropdown, toggle or button.</summary>
        private static void Show()
        {
            var lines = new List<string>();
            var labels = new HashSet<GameObject>();
            foreach (var root in Roots) ShowTree(root, root.name, false, lines, labels);
            Print(lines.Count == 0 ? "(nothing visible)" : string.Join(Environment.NewLine, lines));
        }

        private static void ShowTree(GameObject g, string path, bool visible, List<string> lines, HashSet<GameObject> labels)
        {
            if (!g.activeInHierarchy) return;
            if (g.GetComponent<Canvas>() is Canvas canvas)
            {
                if (!canvas.enabled) return;
                visible = true;
            }
            if (visible && Describe(g, labels) is string state)
                lines.Add(path + ": " + state.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "    "));
            foreach (var child in g.transform.children.ToArray())
                ShowTree(child.gameObject, g.transform.parent is null ? Segment(child.gameObject) : path + "/" + Segment(child.gameObject), visible, lines, labels);
        }

        private static string Describe(GameObject g, HashSet<GameObject> labels)
        {
            var parts = new List<string>();
            string note(Selectable s) => s.interactable ? "" : " (not interactable)";
            string quote(string s) => "\"" + s + "\"";
            if (!labels.Contains(g))
            {
                if (g.GetComponent<Text>() is Text t && t.enabled && t.text.Length > 0) parts.Add(quote(t.text));
                if (g.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI tm && tm.enabled && tm.text.Length > 0) parts.Add(quote(tm.text));
            }
            if (g.GetComponent<InputField>() is InputField f) parts.Add($"[input {quote(f.text)}{note(f)}]");
            if (g.GetComponent<TMP_InputField>() is TMP_InputField tf) parts.Add($"[input {quote(tf.text)}{note(tf)}]");
            if (g.GetComponent<Dropdown>() is Dropdown d)
            {
                var shown = d.value < d.options.Count ? " " + quote(d.options[d.value].text) : "";
                parts.Add($"[dropdown {d.value}{shown}{note(d)}; options: {string.Join(", ", d.options.Select((o, i) => i + " " + quote(o.text)))}]");
            }
            if (g.GetComponent<Toggle>() is Toggle tg) parts.Add($"[toggle {(tg.isOn ? "on" : "off")}{note(tg)}]");
            if (g.GetComponent<Button>() is Button b)
            {
                var label = "";
                foreach (Transform child in g.transform)
                {
                    var graphic = (Graphic)child.GetComponentInChildren<Text>() ?? child.GetComponentInChildren<TextMeshProUGUI>();
                    if (graphic == null) continue;
                    labels.Add(graphic.gameObject);
                    var text = graphic is Text lt ? lt.text : ((TextMeshProUGUI)graphic).text;
                    if (graphic.isActiveAndEnabled && text.Length > 0) label = " " + quote(text);
                    break;
                }
                var hidden = g.GetComponent<Graphic>() is Graphic own && !own.enabled ? " (hidden)" : "";
                parts.Add($"[button{label}{note(b)}{hidden}]");
            }
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }
    }
}
