// Stand-in for the user's hand and eye on the Unity player (the host's part): carries out command lines on the scene between frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using UIButton = UnityEngine.UI.Button;
using UIToggle = UnityEngine.UI.Toggle;

namespace FirstStrike.DashboardStart
{
    /// <summary>
    /// The commands of DESIGN.md: press &lt;Type&gt;.&lt;Method&gt; [argument], set &lt;Type&gt;.&lt;field&gt; &lt;value&gt;,
    /// click &lt;Type&gt; &lt;element&gt;, set &lt;Type&gt; &lt;element&gt; &lt;value&gt;, show, wait &lt;canvas&gt; [seconds],
    /// sleep &lt;seconds&gt;, focus on|off, quit. A Type may name one object as Type#objectName; an element is a name,
    /// a text (a field's label stands for the field) or .class, outer/inner to look inside a named element, and #N
    /// for the N-th match. Arguments with spaces
    /// go in double quotes. Run on the main thread between frames; wait and sleep run frames themselves.
    /// </summary>
    public sealed class DashboardCommands
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly DashboardScene scene;
        private readonly TextWriter output;

        public DashboardCommands(DashboardScene scene, TextWriter output)
        {
            this.scene = scene;
            this.output = output;
        }

        /// <summary>Echoes the line, carries it out, prints its result or why it failed, then lets a frame run.</summary>
        public void Execute(string line)
        {
            line = line?.Trim() ?? "";
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                return;
            }
            output.WriteLine("> " + line);
            try
            {
                output.WriteLine(Run(Split(line)));
            }
            catch (TargetInvocationException e)
            {
                output.WriteLine("failed: " + e.InnerException?.GetType().Name + ": " + e.InnerException?.Message);
            }
            catch (Exception e)
            {
                output.WriteLine("failed: " + e.Message);
            }
            output.Flush();
            // A user's next action comes a frame later at the soonest.
            if (!PlayerLoop.QuitRequested)
            {
                PlayerLoop.RunFrame();
            }
        }

        private string Run(List<string> words)
        {
            string verb = words[0];
            List<string> args = words.Skip(1).ToList();
            switch (verb)
            {
                case "press" when args.Count is 1 or 2:
                    return Press(args[0], args.Count == 2 ? args[1] : null);
                case "set" when args.Count == 2:
                    return SetControl(args[0], args[1]);
                case "set" when args.Count == 3:
                    return SetElement(args[0], args[1], args[2]);
                case "click" when args.Count == 2:
                    return Click(args[0], args[1]);
                case "show" when args.Count == 0:
                    return Show();
                case "wait" when args.Count is 1 or 2:
                    return Wait(args[0], args.Count == 2 ? Seconds(args[1]) : 60f);
                case "sleep" when args.Count == 1:
                    Frames(Seconds(args[0]), () => false);
                    return "ok";
                case "focus" when args.Count == 1:
                    // The window loses (off) or regains (on) the focus, as when the user goes to the browser and back.
                    PlayerLoop.SetFocus(Bool(args[0]));
                    return "ok";
                case "quit" when args.Count == 0:
                    Application.Quit();
                    return "ok: quitting";
                default:
                    throw new ArgumentException($"unknown command or wrong number of arguments: {verb}");
            }
        }

        private string Press(string target, string argument)
        {
            (Component component, string methodName) = Member(target);
            MethodInfo[] candidates = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name == methodName && m.GetParameters().Length == (argument == null ? 0 : 1)).ToArray();
            if (candidates.Length == 0)
            {
                throw new ArgumentException($"{component.GetType().Name} has no public method {methodName} with {(argument == null ? "no" : "one")} parameter");
            }
            Exception last = null;
            foreach (MethodInfo method in candidates)
            {
                object[] values;
                try
                {
                    values = argument == null ? Array.Empty<object>() : new[] { Convert(argument, method.GetParameters()[0].ParameterType) };
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    last = e;
                    continue;
                }
                method.Invoke(component, values);
                return "ok";
            }
            throw new ArgumentException($"wrong argument '{argument}': {last?.Message}");
        }

        private string SetControl(string target, string value)
        {
            (Component component, string fieldName) = Member(target);
            FieldInfo field = Field(component.GetType(), fieldName)
                ?? throw new ArgumentException($"{component.GetType().Name} has no field {fieldName}");
            switch (field.GetValue(component))
            {
                // Unlike the toggle case below, the input field is written whether or not it is
                // interactable, whereas a user cannot type into one that is not.
                case TMP_InputField input:
                    // Setting text raises onValueChanged, but not onEndEdit or onSubmit, which a
                    // user who types and then leaves the field would also raise.
                    input.text = value;
                    return $"ok: {fieldName} = \"{input.text}\"";
                case UIToggle toggle when !toggle.interactable:
                    throw new ArgumentException($"{fieldName} is disabled");
                case UIToggle toggle:
                    toggle.isOn = Bool(value);
                    return $"ok: {fieldName} = {(toggle.isOn ? "on" : "off")}";
                case TMP_Dropdown dropdown:
                    int index = dropdown.options.FindIndex(o => string.Equals(o.text, value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0 && !int.TryParse(value, out index))
                    {
                        throw new ArgumentException($"{fieldName} has no option '{value}'");
                    }
                    if (index < 0 || index >= dropdown.options.Count)
                    {
                        throw new ArgumentException($"{fieldName} has {dropdown.options.Count} options");
                    }
                    dropdown.value = index;
                    return $"ok: {fieldName} = {dropdown.value} \"{dropdown.options[dropdown.value].text}\"";
                case null:
                    throw new ArgumentException($"{fieldName} holds no control");
                default:
                    throw new ArgumentException($"{fieldName} is a {field.FieldType.Name}, not an input field, toggle or dropdown");
            }
        }

        private string Click(string target, string elementName)
        {
            VisualElement element = Element(target, elementName);
            if (!element.enabledInHierarchy)
            {
                throw new ArgumentException($"{elementName} is disabled");
            }
            // Only a ClickEvent reaches the element. A real click sends pointer-down and
            // pointer-up events before it, so handlers registered only for those events do not run
            // here.
            using (ClickEvent click = ClickEvent.GetPooled())
            {
                click.target = element;
                element.SendEvent(click);
            }
            return "ok";
        }

        private string SetElement(string target, string elementName, string value)
        {
            VisualElement element = Element(target, elementName);
            switch (element)
            {
                case DropdownField dropdown:
                    if (!dropdown.choices.Contains(value) && int.TryParse(value, out int index) && index >= 0 && index < dropdown.choices.Count)
                    {
                        value = dropdown.choices[index];
                    }
                    if (!dropdown.choices.Contains(value))
                    {
                        throw new ArgumentException($"{elementName} has no choice '{value}' ({string.Join(", ", dropdown.choices)})");
                    }
                    dropdown.value = value;
                    return $"ok: {elementName} = \"{dropdown.value}\"";
                case ListView list:
                    // A drag of the row at one index to another: value "from to".
                    int[] move = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    list.MoveItem(move[0], move[1]);
                    return $"ok: {elementName} row {move[0]} dragged to {move[1]}";
                case RadioButtonGroup group:
                    int choice = group.choices.ToList().IndexOf(value);
                    group.value = choice >= 0 ? choice : int.Parse(value, CultureInfo.InvariantCulture);
                    return $"ok: {elementName} = {group.value}";
                default:
                    PropertyInfo property = element.GetType().GetProperty("value", BindingFlags.Instance | BindingFlags.Public)
                        ?? throw new ArgumentException($"{elementName} is a {element.GetType().Name}, which holds no value");
                    property.SetValue(element, Convert(value, property.PropertyType));
                    return $"ok: {elementName} = {Text(property.GetValue(element))}";
            }
        }

        private string Wait(string canvas, float seconds)
        {
            if (!scene.ActiveCanvases.Contains(canvas) && !scene.HasCanvas(canvas))
            {
                throw new ArgumentException($"no canvas {canvas}");
            }
            bool shown = Frames(seconds, () => scene.ActiveCanvases.SequenceEqual(new[] { canvas }));
            return shown ? $"ok: {canvas}" : $"failed: not shown after {seconds} s; showing: {string.Join(", ", scene.ActiveCanvases)}";
        }

        /// <summary>Runs frames (about 60 a second) until done returns true or the time is up.</summary>
        private static bool Frames(float seconds, Func<bool> done)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow >= end || PlayerLoop.QuitRequested)
                {
                    return false;
                }
                PlayerLoop.RunFrame();
                Thread.Sleep(16);
            }
            return true;
        }

        /// <summary>The active screens, then each active control under them and the named elements of their panels.</summary>
        private string Show()
        {
            var text = new StringBuilder();
            text.Append("screen: ").Append(string.Join(", ", scene.ActiveCanvases));
            foreach (GameObject root in scene.ShownObjects())
            {
                text.AppendLine().Append("[").Append(root.name).Append("]");
                ShowObject(root, 1, text);
            }
            return text.ToString();
        }

        private static void ShowObject(GameObject go, int depth, StringBuilder text)
        {
            string indent = new string(' ', depth * 2);
            foreach (Component c in go.GetComponents<Component>())
            {
                string line = c switch
                {
                    TMP_InputField input => $"input {go.name}: \"{input.text}\"",
                    UIToggle toggle => $"toggle {go.name}: {(toggle.isOn ? "on" : "off")}{(toggle.interactable ? "" : " (disabled)")}",
                    UnityEngine.UI.Image image when !image.color.Equals(Color.white) => $"image {go.name}: #{ColorUtilityHex(image.color)}",
                    TMP_Dropdown dropdown => $"dropdown {go.name}: {dropdown.value} \"{(dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "")}\" of [{string.Join(", ", dropdown.options.Select(o => o.text))}]",
                    UIButton button => $"button {go.name}{(button.interactable ? "" : " (disabled)")}",
                    TMP_Text label when !string.IsNullOrEmpty(label.text) => $"text {go.name}: \"{label.text}\"",
                    PanelRenderer panel when panel.rootVisualElement != null => $"panel {go.name}:",
                    UnityEngine.UI.RawImage image when image.texture != null => $"image {go.name}: {image.texture.name}",
                    _ => null
                };
                if (line != null)
                {
                    text.AppendLine().Append(indent).Append(line);
                }
                if (c is PanelRenderer renderer && renderer.rootVisualElement != null)
                {
                    ShowElement(renderer.rootVisualElement, depth + 1, text);
                }
            }
            foreach (Transform child in go.transform)
            {
                if (child.gameObject.activeSelf)
                {
                    ShowObject(child.gameObject, depth + 1, text);
                }
            }
        }

        private static void ShowElement(VisualElement element, int depth, StringBuilder text)
        {
            if (element.resolvedStyle.display == DisplayStyle.None)
            {
                return;
            }
            string value = element switch
            {
                DropdownField dropdown => $" = \"{dropdown.value}\" of [{string.Join(", ", dropdown.choices)}]",
                TextField field => $" = \"{field.value}\"",
                Toggle toggle => $" = {(toggle.value ? "on" : "off")}" + (string.IsNullOrEmpty(toggle.label) ? "" : $" \"{toggle.label}\""),
                TextElement label when !string.IsNullOrEmpty(label.text) => $": \"{label.text}\"",
                Image image when image.image != null => $" = image \"{image.image.name}\" {image.image.width}x{image.image.height}",
                _ => ValueOf(element)
            };
            bool shown = !string.IsNullOrEmpty(element.name) || value != null;
            if (shown)
            {
                text.AppendLine().Append(new string(' ', depth * 2)).Append(element.GetType().Name);
                if (!string.IsNullOrEmpty(element.name))
                {
                    text.Append(' ').Append(element.name);
                }
                text.Append(value).Append(element.enabledInHierarchy ? "" : " (disabled)");
            }
            foreach (VisualElement child in element.Children())
            {
                ShowElement(child, shown ? depth + 1 : depth, text);
            }
        }

        private static string ValueOf(VisualElement element)
        {
            PropertyInfo property = element.GetType().GetProperty("value", BindingFlags.Instance | BindingFlags.Public);
            return property == null ? null : " = " + Text(property.GetValue(element));
        }

        /// <summary>The component named by Type or Type#objectName (an active one first) and the member after the dot.</summary>
        private static (Component, string) Member(string target)
        {
            int dot = target.LastIndexOf('.');
            if (dot <= 0 || dot == target.Length - 1)
            {
                throw new ArgumentException($"'{target}' is not Type.Member");
            }
            return (Component(target.Substring(0, dot)), target.Substring(dot + 1));
        }

        private static Component Component(string target)
        {
            // Type#object#N takes the N-th of several objects of one name (instantiated prefabs): active ones first, in the order they were made.
            string[] parts = target.Split('#', 3);
            int nth = parts.Length == 3 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 1;
            Component[] found = PlayerLoop.SceneComponents()
                .Where(c => c.GetType().Name == parts[0] && (parts.Length == 1 || string.Equals(c.name, parts[1], StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(c => c.gameObject.activeInHierarchy).ToArray();
            if (found.Length < nth || nth < 1)
            {
                throw new ArgumentException($"no {target} in the scene");
            }
            return found[nth - 1];
        }

        /// <summary>An element by name or text (outer/inner, #N) in the component's panel; a type that is no component searches every shown panel.</summary>
        private static VisualElement Element(string target, string path)
        {
            IEnumerable<VisualElement> scope;
            if (PlayerLoop.SceneComponents().Any(c => c.GetType().Name == target.Split('#')[0]))
            {
                Component owner = Component(target);
                scope = Panels(owner).Select(p => p.rootVisualElement).Where(r => r != null).ToArray();
                if (!scope.Any())
                {
                    throw new ArgumentException($"{target} shows no panel");
                }
            }
            else
            {
                scope = PlayerLoop.SceneComponents().OfType<PanelRenderer>()
                    .Where(p => p.gameObject.activeInHierarchy && p.rootVisualElement != null).Select(p => p.rootVisualElement).ToArray();
            }
            foreach (string step in path.Split('/'))
            {
                string[] parts = step.Split('#', 2);
                int nth = parts.Length == 2 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
                List<VisualElement> matches = scope.SelectMany(root => root.Query<VisualElement>().ToList())
                    .Where(Shown)
                    .Where(e => e.name == parts[0] || (e is TextElement t && t.text == parts[0] && !(e.parent is Button b && b.text.Length > 0))
                        || (parts[0].StartsWith('.') && e.ClassListContains(parts[0].Substring(1))))
                    .Distinct().ToList();
                if (matches.Count < nth || nth < 1)
                {
                    throw new ArgumentException($"no element '{step}' in {target}'s panel");
                }
                scope = new[] { matches[nth - 1] };
            }
            // A field's label or shown value stands for the field.
            VisualElement found = scope.First();
            return found.ClassListContains("unity-base-field__label") || found.ClassListContains("unity-base-popup-field__text") ? found.parent : found;
        }

        /// <summary>Neither the element nor any of its ancestors is hidden.</summary>
        private static bool Shown(VisualElement element)
        {
            for (VisualElement e = element; e != null; e = e.parent)
            {
                if (e.resolvedStyle.display == DisplayStyle.None)
                {
                    return false;
                }
            }
            return true;
        }

        private static IEnumerable<PanelRenderer> Panels(Component owner)
        {
            var panels = new List<PanelRenderer>();
            for (Type t = owner.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                panels.AddRange(t.GetFields(Members | BindingFlags.DeclaredOnly).Where(f => f.FieldType == typeof(PanelRenderer))
                    .Select(f => (PanelRenderer)f.GetValue(owner)).Where(p => p != null));
            }
            PanelRenderer own = owner.GetComponent<PanelRenderer>();
            if (own != null)
            {
                panels.Add(own);
            }
            return panels;
        }

        private static FieldInfo Field(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Members | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        private static object Convert(string value, Type type)
        {
            if (type == typeof(string))
            {
                return value;
            }
            if (type == typeof(bool))
            {
                return Bool(value);
            }
            if (type == typeof(GameObject))
            {
                return PlayerLoop.SceneComponents().Select(c => c.gameObject).FirstOrDefault(go => go.name == value)
                    ?? throw new ArgumentException($"no object {value} in the scene");
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, value, true);
            }
            if (type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long))
            {
                return System.Convert.ChangeType(double.Parse(value, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            }
            throw new ArgumentException($"a {type.Name} can't be given on the command line");
        }

        private static bool Bool(string value) => value.ToLowerInvariant() switch
        {
            "true" or "on" or "1" or "yes" => true,
            "false" or "off" or "0" or "no" => false,
            _ => throw new FormatException($"'{value}' is not on/off")
        };

        /// <summary>A tint as RRGGBBAA.</summary>
        private static string ColorUtilityHex(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }

        private static float Seconds(string value) => float.Parse(value, CultureInfo.InvariantCulture);

        private static string Text(object value) => value is string s ? $"\"{s}\"" : Format(value);

        private static string Format(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "null";

        /// <summary>Words separated by spaces; "double quotes" keep spaces; a word starting with # begins a comment.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line)
            {
                if (ch == '#' && !quoted && !any)
                {
                    break;
                }
                if (ch == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (ch == ' ' && !quoted)
                {
                    if (any)
                    {
                        words.Add(word.ToString());
                    }
                    word.Clear();
                    any = false;
                }
                else
                {
                    word.Append(ch);
                    any = true;
                }
            }
            if (any)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
