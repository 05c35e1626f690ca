// Stand-in for a person's hands and eyes on the UI (no screen here): the player console's UI
// commands, acting as the pointer and keyboard would, and the `show` listing of the active UI
// (and of the lines and meshes drawn in the scene).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI.Extensions;

namespace UnityEngine.UI
{
    public static class UiConsole
    {
        // `click NAME`, `type NAME TEXT`, `choose NAME INDEX`, `slide NAME VALUE`,
        // `drag LIST INDEX TOLIST|- TOINDEX`; false for any other command.
        public static bool Execute(string command, string args, TextWriter output)
        {
            var a = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "click":
                    var go = Find(args, output);
                    if (go != null)
                        Act(() =>
                        {
                            if (!EventSystem.Click(go))
                                output.WriteLine("nothing to click: " + args);
                        });
                    return true;
                case "type":
                    var input = Get<InputField>(a[0], output);
                    string text = a.Length > 1 ? args.Substring(args.IndexOf(' ') + 1) : "";
                    if (input != null && input.readOnly)
                        output.WriteLine("read only: " + a[0]);
                    else if (input != null)
                        Act(() =>
                        {
                            input.Select();
                            input.Activate();
                            input.text = text;
                            input.DeactivateInputField();
                        });
                    return true;
                case "choose":
                    int index = int.Parse(a[1], CultureInfo.InvariantCulture);
                    var dropdown = Get<Dropdown>(a[0], output);
                    // Out-of-range indexes are refused here with a message, where Unity's own
                    // Dropdown clamps a value set out of range into its options.
                    if (dropdown != null && (index < 0 || index >= dropdown.options.Count))
                        output.WriteLine("no option " + index + " in " + a[0]);
                    else if (dropdown != null)
                        Act(() => dropdown.value = index);
                    return true;
                case "slide":
                    float value = float.Parse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture);
                    go = Find(a[0], output);
                    var slider = go?.GetComponent<Slider>();
                    var scrollbar = go?.GetComponent<Scrollbar>();
                    if (slider != null)
                        Act(() => slider.value = value);
                    else if (scrollbar != null)
                        Act(() => scrollbar.value = value);
                    else if (go != null)
                        output.WriteLine("no Slider: " + a[0]);
                    return true;
                case "drag":
                    int fromIndex = int.Parse(a[1], CultureInfo.InvariantCulture), toIndex = int.Parse(a[3], CultureInfo.InvariantCulture);
                    var from = Get<ReorderableList>(a[0], output);
                    var to = a[2] == "-" ? null : Get<ReorderableList>(a[2], output);
                    if (from != null && (a[2] == "-" || to != null))
                        Act(() =>
                        {
                            string error = from.Move(fromIndex, to, toIndex);
                            if (error != null)
                                output.WriteLine(error);
                        });
                    return true;
            }
            return false;
        }

        // As Unity's event dispatch: an exception in the project's handlers is logged.
        static void Act(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // An active scene object by name or path, not a disabled or non-interactable control.
        static GameObject Find(string name, TextWriter output)
        {
            var go = GameObject.FindAny(name);
            string error = go == null ? "not found: " : !go.activeInHierarchy ? "inactive: " : Disabled(go.GetComponent<Selectable>()) ? "not interactable: " : null;
            if (error != null)
                output.WriteLine(error + name);
            return error == null ? go : null;
        }

        static T Get<T>(string name, TextWriter output) where T : Component
        {
            var go = Find(name, output);
            var c = go == null ? null : go.GetComponent<T>();
            if (go != null && c == null)
                output.WriteLine("no " + typeof(T).Name + ": " + name);
            return c;
        }

        static bool Disabled(Selectable s) => s != null && (!s.enabled || !s.IsInteractable());

        // One line per active UI element under NAME (or under every root), in hierarchy order.
        public static void Show(string nameOrNull, TextWriter output)
        {
            var roots = GameObject.All.Where(g => g.InScene && g.transform.parent == null).ToList();
            if (nameOrNull != null)
            {
                var go = GameObject.FindAny(nameOrNull);
                roots = go == null ? new List<GameObject>() : new List<GameObject> { go };
                if (go == null || !go.activeInHierarchy)
                    output.WriteLine((go == null ? "not found: " : "inactive: ") + nameOrNull);
            }
            var labels = new HashSet<Text>();
            foreach (var go in roots)
                if (go.activeInHierarchy)
                    Show(go.transform, output, labels);
        }

        static void Show(Transform t, TextWriter output, HashSet<Text> labels)
        {
            var go = t.gameObject;
            string path = go.name;
            for (var p = t.parent; p != null; p = p.parent)
                path = p.name + "/" + path;
            bool children = true;
            if (t is RectTransform && (go.name.StartsWith("Panel") || go.name.StartsWith("Popup")))
                output.WriteLine("Panel " + path);
            if (go.GetComponent<InputField>() is InputField input)
            {
                output.WriteLine("Input " + path + ": " + Quote(input.text) + Off(input));
                children = false;
            }
            else if (go.GetComponent<Dropdown>() is Dropdown dropdown)
            {
                string caption = dropdown.captionText != null ? dropdown.captionText.text
                    : dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "";
                output.WriteLine("Dropdown " + path + ": " + dropdown.value + "/" + dropdown.options.Count + " " + Quote(caption) + Off(dropdown));
                children = false;
            }
            else if (go.GetComponent<Slider>() is Slider slider)
            {
                output.WriteLine("Slider " + path + ": " + Number(slider.value) + Off(slider));
                children = false;
            }
            else if (go.GetComponent<Scrollbar>() is Scrollbar scrollbar)
            {
                output.WriteLine("Scrollbar " + path + ": " + Number(scrollbar.value) + Off(scrollbar));
                children = false;
            }
            else if (go.GetComponent<Toggle>() is Toggle toggle)
                output.WriteLine("Toggle " + path + ": " + (toggle.isOn ? "on" : "off") + Label(go, labels) + Off(toggle));
            else if (go.GetComponent<Button>() is Button button)
                output.WriteLine("Button " + path + Label(go, labels) + Off(button));
            else if (go.GetComponent<ReorderableList>() is ReorderableList list && list.Content != null)
                output.WriteLine("List " + path + ": [" + string.Join(", ", list.Content.Cast<Transform>().Where(r => r.gameObject.activeSelf).Select(r => r.name)) + "]");
            else if (go.GetComponent<Text>() is Text text && text.enabled && !labels.Contains(text))
                output.WriteLine("Text " + path + ": " + Quote(text.text));
            else if (go.GetComponent<LineRenderer>() is LineRenderer line && line.enabled)
                output.WriteLine("Line " + path + ": " + line.positionCount + " points" + (line.loop ? ", closed" : ""));
            else if (go.GetComponent<MeshRenderer>() is MeshRenderer mesh && mesh.enabled && go.GetComponent<MeshFilter>() is MeshFilter filter)
                output.WriteLine("Mesh " + path + ": " + filter.sharedMesh?.triangles.Length / 3 + " triangles");
            else if (go.GetComponent<Image>() is Image image && image.enabled && (image.sprite != null || image.fillAmount < 1f || t.childCount == 0))
                output.WriteLine("Image " + path + (image.sprite != null ? ": " + image.sprite.name : "") + (image.fillAmount < 1f ? " fill " + Number(image.fillAmount) : ""));
            if (children)
                foreach (Transform child in t)
                    if (child.gameObject.activeSelf)
                        Show(child, output, labels);
        }

        // A button's or toggle's caption: its first enabled Text, not listed again.
        static string Label(GameObject go, HashSet<Text> labels)
        {
            var label = go.GetComponentsInChildren<Text>().FirstOrDefault(x => x.enabled);
            if (label == null)
                return "";
            labels.Add(label);
            return " " + Quote(label.text);
        }

        static string Off(Selectable s) => Disabled(s) ? " (disabled)" : "";
        static string Number(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        static string Quote(string s) => "\"" + s.Replace("\r", "").Replace("\n", "\\n") + "\"";
    }
}
