// Stand-in for UI Toolkit's UXML assets: a VisualTreeAsset read from a .uxml file (elements of the ui:
// namespace, name, class, text, value and the other attributes the game's views use, inline display and
// visibility, Template/Instance).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : Object
    {
        private XElement m_Root;
        private string m_Directory;

        // Reads a UXML file (the start uses it for the scenes' documents; Resources.Load for the Resources folder).
        public static VisualTreeAsset LoadFromFile(string path)
        {
            var asset = new VisualTreeAsset
            {
                m_Root = XDocument.Load(path).Root,
                m_Directory = Path.GetDirectoryName(Path.GetFullPath(path)),
            };
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }


        public void CloneTree(VisualElement target)
        {
            var templates = new Dictionary<string, string>();
            foreach (XElement e in m_Root.Elements().Where(e => e.Name.LocalName == "Template"))
                templates[(string)e.Attribute("name") ?? ""] = Path.Combine(m_Directory, (string)e.Attribute("src") ?? "");
            foreach (XElement e in m_Root.Elements())
            {
                VisualElement child = Build(e, templates);
                if (child != null) target.Add(child);
            }
        }

        private VisualElement Build(XElement e, Dictionary<string, string> templates)
        {
            string kind = e.Name.LocalName;
            // Style children are dropped here, so a UXML file's linked style sheets are never
            // applied, while Unity adds each one to the element's style sheets.
            if (kind == "Template" || kind == "Style") return null;
            VisualElement element;
            if (kind == "Instance")
            {
                string template = (string)e.Attribute("template") ?? "";
                if (!templates.TryGetValue(template, out string src))
                    throw new InvalidOperationException($"UXML {name}: unknown template '{template}'.");
                element = LoadFromFile(src).Instantiate();
            }
            else element = Create(kind);

            foreach (XAttribute a in e.Attributes())
                Apply(element, a.Name.LocalName, a.Value);
            foreach (XElement c in e.Elements())
            {
                VisualElement child = Build(c, templates);
                if (child != null) element.Add(child);
            }
            return element;
        }

        private static VisualElement Create(string kind)
        {
            switch (kind)
            {
                case "VisualElement": return new VisualElement();
                case "Label": return new Label();
                case "Button": return new Button();
                case "TextField": return new TextField();
                case "Toggle": return new Toggle();
                case "DropdownField": return new DropdownField();
                case "SliderInt": return new SliderInt();
                case "IntegerField": return new IntegerField();
                case "RadioButtonGroup": return new RadioButtonGroup();
                case "ScrollView": return new ScrollView();
                case "Image": return new Image();
                case "TemplateContainer": return new TemplateContainer();
            }
            // a custom element of the game: found by its class name
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes)
                .FirstOrDefault(t => typeof(VisualElement).IsAssignableFrom(t) && (t.Name == kind || t.FullName == kind));
            if (type == null) throw new InvalidOperationException($"UXML: unknown element '{kind}'.");
            return (VisualElement)Activator.CreateInstance(type);
        }

        private static IEnumerable<Type> SafeTypes(System.Reflection.Assembly a)
        {
            try { return a.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static void Apply(VisualElement e, string attribute, string value)
        {
            int Int() => int.Parse(value, CultureInfo.InvariantCulture);
            // Attributes missing from this switch, and listed ones on an element of another type,
            // are skipped without error, while Unity sets any attribute the element declares.
            switch (attribute)
            {
                case "name": e.name = value; break;
                case "class":
                    foreach (string c in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    break;
                case "tooltip": e.tooltip = value; break;
                case "picking-mode": e.pickingMode = value == "Ignore" ? PickingMode.Ignore : PickingMode.Position; break;
                case "focusable": e.focusable = value == "true"; break;
                case "style": ApplyStyle(e, value); break;
                case "text" when e is TextElement t: t.text = value; break;
                case "value" when e is TextField tf: tf.SetValueWithoutNotify(value); break;
                case "value" when e is Toggle tg: tg.SetValueWithoutNotify(value == "true"); break;
                case "value" when e is SliderInt si: si.SetValueWithoutNotify(Int()); break;
                case "value" when e is IntegerField inf: inf.SetValueWithoutNotify(Int()); break;
                case "value" when e is RadioButtonGroup rg: rg.SetValueWithoutNotify(Int()); break;
                case "value" when e is DropdownField df: df.SetValueWithoutNotify(value); break;
                case "choices" when e is DropdownField df: df.choices = value.Split(',').Select(c => c.Trim()).ToList(); break;
                case "choices" when e is RadioButtonGroup rg: rg.choices = value.Split(',').Select(c => c.Trim()).ToList(); break;
                case "index" when e is DropdownField df: df.SetValueWithoutNotify(df.choices.ElementAtOrDefault(Int())); break;
                case "low-value" when e is SliderInt si: si.lowValue = Int(); break;
                case "high-value" when e is SliderInt si: si.highValue = Int(); break;
                case "max-length" when e is TextField tf: tf.maxLength = Int(); break;
            }
        }

        // Inline style: only what decides whether an element is shown.
        private static void ApplyStyle(VisualElement e, string css)
        {
            // Every inline property other than display and visibility, such as sizes, colors or
            // margins, is skipped in this stub, while Unity applies all of them.
            foreach (string rule in css.Split(';'))
            {
                string[] kv = rule.Split(':');
                if (kv.Length != 2) continue;
                string key = kv[0].Trim(), v = kv[1].Trim();
                if (key == "display") e.style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                else if (key == "visibility") e.style.visibility = v == "hidden" ? Visibility.Hidden : Visibility.Visible;
            }
        }
    }
}
