// Stand-in for UI Toolkit's VisualTreeAsset: a UXML file read into elements (UXML importer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>A UXML file; Instantiate builds its elements under a TemplateContainer (Template files are looked up beside it; Style sheets are not read).</summary>
    public class VisualTreeAsset : Object
    {
        private XDocument document;

        /// <summary>The UXML file this asset reads.</summary>
        public string path { get; set; }

        /// <summary>An asset for the UXML file at path, named after the file.</summary>
        public static VisualTreeAsset Load(string path) => new VisualTreeAsset { path = path, name = Path.GetFileNameWithoutExtension(path) };

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            // The UXML is read from disk at the first clone and kept; Unity imports it in the
            // editor.
            document ??= XDocument.Load(path);
            var templates = new Dictionary<string, string>();
            foreach (XElement e in document.Root.Elements())
            {
                // Style elements are skipped, and a Template's src keeps only its file name, which
                // is looked up beside this file, whereas Unity applies the sheets and resolves
                // relative and project paths.
                if (e.Name.LocalName == "Template")
                    templates[(string)e.Attribute("name")] = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileName(((string)e.Attribute("src")).Split('?')[0]));
                else if (e.Name.LocalName != "Style")
                    target.Add(Create(e, templates));
            }
        }

        private static VisualElement Create(XElement x, Dictionary<string, string> templates)
        {
            string tag = x.Name.LocalName;
            VisualElement element;
            if (tag == "Instance")
            {
                string template = (string)x.Attribute("template");
                element = Load(templates.TryGetValue(template, out string file) ? file : throw new InvalidDataException($"UXML template '{template}' is not declared.")).Instantiate();
            }
            else
            {
                // Tags map only to same-named types in UnityEngine.UIElements; Unity resolves them
                // through the XML namespace and registered factories.
                Type type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + tag);
                if (type == null || !typeof(VisualElement).IsAssignableFrom(type))
                    throw new InvalidDataException($"UXML element '{tag}' is not known.");
                element = (VisualElement)Activator.CreateInstance(type);
            }
            foreach (XAttribute a in x.Attributes())
                Apply(element, a.Name.LocalName, a.Value);
            foreach (XElement child in x.Elements())
                element.Add(Create(child, templates));
            return element;
        }

        /// <summary>class and style are read as such; any other attribute sets the element's property of the same name (max-length → maxLength).</summary>
        private static void Apply(VisualElement e, string attribute, string v)
        {
            if (attribute == "class")
            {
                foreach (string c in v.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    e.AddToClassList(c);
                return;
            }
            if (attribute == "style")
            {
                ApplyStyle(e.style, v);
                return;
            }
            // Any writable public property is set, whereas Unity sets only the UXML attributes the
            // element declares.
            PropertyInfo p = e.GetType().GetProperty(Camel(attribute), BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite)
                return;
            Type t = p.PropertyType;
            p.SetValue(e, t == typeof(string) ? v
                : t.IsEnum ? Enum.Parse(t, v.Replace("-", ""), true)
                : t.IsAssignableFrom(typeof(List<string>)) ? v.Split(',').Select(s => s.Trim()).ToList()
                : Convert.ChangeType(v, t, CultureInfo.InvariantCulture));
        }

        private static string Camel(string kebab) => string.Concat(kebab.TrimStart('-').Split('-').Select((p, i) => i == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));

        /// <summary>Reads an inline style such as "width: 100px; flex-direction: row; margin: 4px 8px".</summary>
        internal static void ApplyStyle(IStyle style, string css)
        {
            foreach (string declaration in css.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0)
                    continue;
                string property = declaration[..colon].Trim(), value = declaration[(colon + 1)..].Trim();
                if (property == "margin" || property == "padding")
                {
                    string[] parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string[] sides = { "top", "right", "bottom", "left" };
                    int[] pick = parts.Length switch { 1 => new[] { 0, 0, 0, 0 }, 2 => new[] { 0, 1, 0, 1 }, 3 => new[] { 0, 1, 2, 1 }, _ => new[] { 0, 1, 2, 3 } };
                    for (int i = 0; i < 4; i++)
                        ApplyStyle(style, $"{property}-{sides[i]}: {parts[pick[i]]}");
                    continue;
                }
                if (property == "flex")
                {
                    // Only the first value is kept, as flex-grow; Unity's flex shorthand also sets
                    // flex-shrink and flex-basis.
                    property = "flex-grow";
                    value = value.Split(' ')[0];
                }
                PropertyInfo info = typeof(IStyle).GetProperty(Camel(property));
                object parsed = info == null ? null : Parse(info.PropertyType, value);
                if (parsed != null)
                    info.SetValue(style, parsed);
            }
        }

        private static object Parse(Type type, string v)
        {
            bool word = v.Length > 0 && char.IsLetter(v[0]);
            if (word && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(StyleEnum<>)
                && Enum.TryParse(type.GetGenericArguments()[0], v.Replace("-", ""), true, out object member))
                return Activator.CreateInstance(type, member);
            if (word && Enum.TryParse(v, true, out StyleKeyword keyword) && keyword != StyleKeyword.Undefined)
                return Activator.CreateInstance(type, keyword);
            float Number() => float.Parse(v.Replace("px", "").Replace("%", ""), CultureInfo.InvariantCulture);
            if (type == typeof(StyleLength))
                return new StyleLength(v.EndsWith("%") ? Length.Percent(Number()) : new Length(Number()));
            if (type == typeof(StyleFloat))
                return new StyleFloat(Number());
            if (type == typeof(StyleInt))
                return new StyleInt((int)Number());
            if (type == typeof(StyleColor))
                return new StyleColor(ParseColor(v));
            return null;
        }

        private static Color ParseColor(string v)
        {
            if (v.StartsWith("#"))
            {
                string hex = v[1..];
                if (hex.Length <= 4)
                    hex = string.Concat(hex.Select(c => new string(c, 2)));
                float Part(int i) => i * 2 < hex.Length ? int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
                return new Color(Part(0), Part(1), Part(2), Part(3));
            }
            if (v.StartsWith("rgb"))
            {
                float[] n = v[(v.IndexOf('(') + 1)..v.IndexOf(')')].Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f, n.Length > 3 ? n[3] : 1f);
            }
            // Other names give a clear color here, whereas Unity accepts the CSS color keywords.
            return v switch { "white" => Color.white, "black" => Color.black, "transparent" => new Color(0f, 0f, 0f, 0f), _ => Color.clear };
        }
    }
}
