// The player's screen and input, as text: `ui` prints what is shown, `click`, `type`, `choose`, `key` and `cell`
// act on it as a user would (a hidden or disabled element refuses), `wait` lets frames run, `quit` ends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UIElements.Image;
using Object = UnityEngine.Object;

namespace HexaWars.Player
{
    /// <summary>
    /// Holds no state but WaitSeconds. Execute runs one command line against the current screen,
    /// and Program reads WaitSeconds after each call to decide when the next line may run.
    /// </summary>
    public class GameConsole
    {
        // Real seconds to keep running frames before the next command.
        public float WaitSeconds { get; private set; }

        public string Execute(string line)
        {
            // Reset on every line, so only a successful wait or cell delays the next command;
            // every other command lets the next one run in the same frame.
            WaitSeconds = 0f;
            // The line splits into at most three parts: the command, one word and the rest with
            // its spaces. "type chat hello there" gives the name chat and the text "hello there".
            string[] parts = (line ?? "").Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            string arg1 = parts.Length > 1 ? parts[1] : null;
            string rest = parts.Length > 2 ? parts[2] : null;
            switch (parts[0])
            {
                case "ui": return Ui();
                // The name is put back together, so "click Buy Tank" looks for "Buy Tank".
                case "click": return arg1 == null ? "usage: click NAME" : Click(rest == null ? arg1 : arg1 + " " + rest); // a text may hold spaces
                case "type": return arg1 == null ? "usage: type NAME TEXT" : Type(arg1, rest ?? "");
                case "choose": return arg1 == null || rest == null ? "usage: choose NAME VALUE" : Choose(arg1, rest);
                case "key": return arg1 == null ? "usage: key KEY" : Key(arg1);
                // "cell 3 4" gives x "3" and y "4". A third number stays with y ("4 5") and then
                // fails to parse in Cell.
                case "cell": return arg1 == null || rest == null ? "usage: cell X Y" : Cell(arg1, rest);
                case "wait":
                    if (arg1 == null || !float.TryParse(arg1, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                        return "usage: wait SECONDS";
                    WaitSeconds = seconds;
                    return "";
                case "quit":
                    Application.Quit();
                    return "";
                default: return "unknown command: " + parts[0] + " (ui, click, type, choose, key, cell, wait, quit)";
            }
        }

        // ---- what is shown ----
        public static IEnumerable<VisualElement> ShownRoots() => UIDocument.Shown.Select(d => d.rootVisualElement);

        // Shown: no element on the way up to the document's root is display:none or hidden.
        public static bool IsShown(VisualElement e)
        {
            // Walks from the element up to its topmost ancestor, and any hiding step on the way
            // makes it hidden. Only the inline style that code sets through style is compared
            // here.
            for (VisualElement v = e; v != null; v = v.parent)
            {
                if (v.style.display == DisplayStyle.None || v.style.visibility == Visibility.Hidden) return false;
                // At the top, the element counts as shown only if it is the root of a shown
                // document. An element detached from every panel is therefore never shown.
                if (v.parent == null) return ShownRoots().Contains(v);
            }
            return false;
        }

        // By name; an element that code made without a name is found by its text ("Buy"), the Nth shown one
        // of several by "Buy#N" (in the order `ui` lists them).
        public static VisualElement Find(string name)
        {
            // A lookup by element name comes first, with shown matches sorted ahead of hidden
            // ones. A hidden element is returned only when no shown one has the name, and Refusal
            // then rejects it as hidden.
            VisualElement named = ShownRoots().SelectMany(r => r.Query<VisualElement>(name).ToList()).OrderByDescending(IsShown).FirstOrDefault();
            if (named != null) return named;
            int hash = name.LastIndexOf('#');
            // "Buy#2" splits into the text "Buy" and index 2. Without a #, or with a # at the
            // start or a suffix that is not a positive number, the whole string is the text with
            // index 1, so "Buy#0" is searched for literally.
            bool numbered = hash > 0 && int.TryParse(name.Substring(hash + 1), out int n) && n > 0;
            int index = numbered ? int.Parse(name.Substring(hash + 1)) : 1;
            string text = numbered ? name.Substring(0, hash) : name;
            IEnumerable<VisualElement> all = ShownRoots().SelectMany(r => r.Query<VisualElement>().ToList()).Where(IsShown);
            // A leading dot selects by USS class instead of text: ".item#3" is the third shown
            // element carrying the class item. The result is null when fewer elements match.
            return text.StartsWith(".")
                ? all.Where(e => e.ClassListContains(text.Substring(1))).ElementAtOrDefault(index - 1)
                : all.Where(e => e is TextElement t && t.text == text).ElementAtOrDefault(index - 1);
        }

        /// <summary>
        /// Includes inactive objects so that Refusal can tell hidden from missing. Active ones sort
        /// first, and the stable sort keeps instance-id order among equals.
        /// </summary>
        private static GameObject FindObject(string name) =>
            Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID)
                .Select(t => t.gameObject).Where(g => g.name == name)
                .OrderByDescending(g => g.activeInHierarchy).FirstOrDefault();

        /// <summary>
        /// UI Toolkit documents come first, each root's children at depth 0. Then comes every
        /// active and enabled canvas with its whole object tree. TrimEnd drops the final newline.
        /// </summary>
        private string Ui()
        {
            var sb = new StringBuilder();
            foreach (VisualElement root in ShownRoots())
                foreach (VisualElement child in root.Children())
                    Print(child, 0, sb);
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
                if (canvas.isActiveAndEnabled)
                    PrintObject(canvas.gameObject, 0, sb);
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Prints one line per element: two spaces per depth, the type, the name (or the first
        /// class of an unnamed field), quoted text with newlines escaped, "= value" and
        /// "(disabled)", e.g. Button buy "Buy" (disabled). A hidden element prints only as "name
        /// (hidden)", and only if it has a name; its subtree is skipped.
        /// </summary>
        private static void Print(VisualElement e, int depth, StringBuilder sb)
        {
            bool hidden = e.style.display == DisplayStyle.None || e.style.visibility == Visibility.Hidden;
            string text = (e as TextElement)?.text;
            string value = Value(e);
            bool plain = e.GetType() == typeof(VisualElement) || e is TemplateContainer || e is ScrollView;
            bool listed = !string.IsNullOrEmpty(e.name) || !string.IsNullOrEmpty(text) || value != null || !plain;
            if (hidden)
            {
                if (!string.IsNullOrEmpty(e.name)) sb.Append(' ', depth * 2).Append(e.name).AppendLine(" (hidden)");
                return;
            }
            if (listed)
            {
                sb.Append(' ', depth * 2).Append(e.GetType().Name);
                if (!string.IsNullOrEmpty(e.name)) sb.Append(' ').Append(e.name);
                else if (value != null && e.GetClasses().FirstOrDefault() is string cls) sb.Append(" .").Append(cls);
                if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
                if (value != null) sb.Append(" = ").Append(value);
                if (!e.enabledInHierarchy) sb.Append(" (disabled)");
                sb.AppendLine();
            }
            // Unlisted plain containers pass their children on at the same depth, so wrapper
            // elements add no indentation.
            foreach (VisualElement child in e.Children())
                Print(child, listed ? depth + 1 : depth, sb);
        }

        /// <summary>
        /// Turns field values into text: a SliderInt reads "5 [0..10]", and a RadioButtonGroup with
        /// nothing chosen (value -1) reads "none of [a, b]". An Image counts only when it has a
        /// sprite. Other elements yield null, which Print treats as having no value.
        /// </summary>
        private static string Value(VisualElement e) => e switch
        {
            TextField f => "\"" + f.value + "\"",
            Toggle f => f.value ? "on" : "off",
            SliderInt f => f.value + " [" + f.lowValue + ".." + f.highValue + "]",
            IntegerField f => f.value.ToString(CultureInfo.InvariantCulture),
            DropdownField f => "\"" + f.value + "\" of [" + string.Join(", ", f.choices ?? new List<string>()) + "]",
            RadioButtonGroup f => (f.value >= 0 && f.value < f.choices.Count() ? f.choices.ElementAt(f.value) : "none")
                                  + " of [" + string.Join(", ", f.choices) + "]",
            Image f => f.sprite != null ? "image" : null,
            _ => null,
        };

        /// <summary>
        /// Inactive objects and their subtrees are skipped. Each object gets at most one line, from
        /// the first component kind matched in the order below, so a button prints as Button and
        /// its label prints as Text on its child. Objects without a line keep their children at the
        /// same depth.
        /// </summary>
        private static void PrintObject(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeInHierarchy) return;
            string line = null;
            if (go.GetComponent<UnityEngine.UI.Button>() is UnityEngine.UI.Button b)
                line = "Button" + (b.interactable ? "" : " (disabled)");
            else if (go.GetComponent<UnityEngine.UI.Toggle>() is UnityEngine.UI.Toggle toggle)
                line = "Toggle = " + (toggle.isOn ? "on" : "off");
            else if (go.GetComponent<TMP_InputField>() is TMP_InputField input)
                line = "InputField = \"" + input.text + "\"";
            else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
                line = "Dropdown = \"" + (dropdown.value >= 0 && dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "")
                       + "\" of [" + string.Join(", ", dropdown.options.Select(o => o.text)) + "]";
            else if (go.GetComponent<TMP_Text>() is TMP_Text tmp && !string.IsNullOrEmpty(tmp.text))
                line = "Text \"" + tmp.text + "\"";
            else if (go.GetComponent<UnityEngine.UI.Text>() is UnityEngine.UI.Text text && !string.IsNullOrEmpty(text.text))
                line = "Text \"" + text.text + "\"";
            if (line != null) sb.Append(' ', depth * 2).Append(go.name).Append(": ").AppendLine(line);
            foreach (Transform child in go.transform)
                PrintObject(child.gameObject, line != null ? depth + 1 : depth, sb);
        }

        // ---- input ----
        private static string Refusal(string name, out VisualElement element, out GameObject go)
        {
            // UI Toolkit is searched first, by name, text or class. A GameObject is looked up only
            // when that finds nothing, so a UI Toolkit element with the same name hides a uGUI
            // object. When the result is null, exactly one of element and go is set.
            element = Find(name);
            go = null;
            if (element != null)
            {
                if (!IsShown(element)) return $"'{name}' is hidden";
                if (!element.enabledInHierarchy) return $"'{name}' is disabled";
                return null;
            }
            go = FindObject(name);
            if (go == null) return $"no element '{name}'";
            if (!go.activeInHierarchy) return $"'{name}' is hidden";
            // Selectable covers Button, Toggle, TMP_InputField and TMP_Dropdown, so each of them
            // is refused when it is not interactable.
            if (go.GetComponent<UnityEngine.UI.Selectable>() is UnityEngine.UI.Selectable s && !s.interactable) return $"'{name}' is disabled";
            return null;
        }

        private string Click(string name)
        {
            string refusal = Refusal(name, out VisualElement element, out GameObject go);
            if (refusal != null) return "click: " + refusal;
            if (element != null)
            {
                // Focuses first so that a later key command, which goes to the focused element,
                // reaches what was clicked.
                if (element is Button || element.focusable) element.Focus();
                element.SendEvent(new ClickEvent());
                return "";
            }
            UnityEngine.UI.Button button = go.GetComponent<UnityEngine.UI.Button>();
            if (button == null) return $"click: '{name}' is not a button";
            button.Press();
            return "";
        }

        private string Type(string name, string text)
        {
            string refusal = Refusal(name, out VisualElement element, out GameObject go);
            if (refusal != null) return "type: " + refusal;
            if (element is TextField field)
            {
                // The whole value is set at once, so typed text replaces earlier content rather
                // than appending to it.
                field.Focus();
                field.value = text;
                return "";
            }
            if (go != null && go.GetComponent<TMP_InputField>() is TMP_InputField input)
            {
                input.text = text;
                return "";
            }
            return $"type: '{name}' is not a text field";
        }

        private string Choose(string name, string value)
        {
            string refusal = Refusal(name, out VisualElement element, out GameObject go);
            if (refusal != null) return "choose: " + refusal;
            switch (element)
            {
                case DropdownField dropdown:
                    if (dropdown.choices == null || !dropdown.choices.Contains(value)) return $"choose: '{value}' is not a choice of '{name}'";
                    dropdown.value = value;
                    return "";
                case RadioButtonGroup group:
                    int index = group.choices.ToList().IndexOf(value);
                    // A radio group takes a choice's text first, or else a number as the index.
                    // "choose mode 1" picks index 1 unless some choice is itself named "1".
                    if (index < 0 && !int.TryParse(value, out index)) return $"choose: '{value}' is not a choice of '{name}'";
                    group.value = index;
                    return "";
                case Toggle toggle:
                    // Only "on" and "true" switch the toggle on; any other word, such as "yes",
                    // switches it off.
                    toggle.value = value == "on" || value == "true";
                    return "";
                // When the value is not an integer, the case does not match. The element then
                // falls out of the switch with go null, and the answer is the final "takes no
                // value".
                case SliderInt slider when int.TryParse(value, out int sv):
                    slider.value = sv;
                    return "";
                case IntegerField integer when int.TryParse(value, out int iv):
                    integer.value = iv;
                    return "";
            }
            if (go != null && go.GetComponent<UnityEngine.UI.Toggle>() is UnityEngine.UI.Toggle checkBox)
            {
                checkBox.isOn = value == "on" || value == "true";
                return "";
            }
            if (go != null && go.GetComponent<TMP_Dropdown>() is TMP_Dropdown tmp)
            {
                int index = tmp.options.FindIndex(o => o.text == value);
                if (index < 0 && !int.TryParse(value, out index)) return $"choose: '{value}' is not a choice of '{name}'";
                tmp.value = index;
                return "";
            }
            return $"choose: '{name}' takes no value '{value}'";
        }

        private string Key(string keyName)
        {
            // Case is ignored, so "escape" matches KeyCode.Escape. Enum.TryParse also accepts a
            // number as the raw KeyCode value.
            if (!Enum.TryParse(keyName, true, out KeyCode key)) return "key: unknown key " + keyName;
            Input.PressKey(key);
            // Shift and Alt stay held for the next click (Shift+click appends to a path)
            if (key == KeyCode.LeftShift || key == KeyCode.RightShift || key == KeyCode.LeftAlt || key == KeyCode.RightAlt)
                Input.HoldKeyForNextClick(key);
            // Besides the global key press, the focused element of each shown document gets a
            // KeyDownEvent, e.g. a text field focused by type or click. A focused element that is
            // hidden gets nothing.
            foreach (VisualElement root in ShownRoots())
            {
                VisualElement focused = root.panel?.focusController.focusedElement;
                if (focused != null && IsShown(focused))
                    focused.SendEvent(new KeyDownEvent { keyCode = key });
            }
            return "";
        }

        // A left click on the screen point of the cell's centre, so that the game's own picking finds the cell;
        // the next command waits for the frame of the click.
        private string Cell(string xText, string yText)
        {
            if (!int.TryParse(xText, out int x) || !int.TryParse(yText, out int y)) return "usage: cell X Y";
            Camera camera = Camera.main;
            if (camera == null) return "cell: no camera";
            HexCellRuntime cell = HexGridManagerRuntime.Instance != null ? HexGridManagerRuntime.Instance.GetHexCell(x, y) : null;
            if (cell == null) return $"cell: no cell {x} {y}";
            // z is the depth in front of the camera, so z <= 0 means the cell is behind it. x must
            // lie in 0..width-1 and y in 0..height-1.
            Vector3 point = camera.WorldToScreenPoint(cell.transform.position);
            if (point.z <= 0f || point.x < 0f || point.x >= Screen.width || point.y < 0f || point.y >= Screen.height)
                return $"cell: {x} {y} is not on screen";
            Input.mousePosition = new Vector3(point.x, point.y, 0f);
            Input.PressMouseButton(0);
            // A tiny positive wait makes Program set resumeAt past the current loop's time. The
            // remaining commands then wait for the next loop, and so for at least one more frame
            // that sees the click.
            WaitSeconds = 0.001f;
            return "";
        }
    }
}
