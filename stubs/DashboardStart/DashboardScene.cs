// Stand-in for the Dashboard's Unity scene (the host's part): the objects, their inspector fields and assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace FirstStrike.DashboardStart
{
    /// <summary>
    /// Builds the scene Unity would load: one object per manager named on ScriptMGR, the canvases
    /// named on CanvasMGR with their screens and CanvasHeaders, the fade objects with their animation
    /// events, the PanelRenderer roots, the prefabs; then fills the other inspector fields.
    /// </summary>
    public sealed class DashboardScene
    {
        private const string Settings = "settings", Tutorials = "tutorials";

        /// <summary>CanvasMGR field (or extra canvas), its screen component, and its settings/tutorial display name.</summary>
        private static readonly (string Name, Type Screen, string Display, string List)[] CanvasTable =
        {
            ("aboutPage", typeof(AboutPage), "About", Settings),
            ("accountSettings", typeof(AccountSettingsCanvas), "Account", Settings),
            ("alphaScreening", typeof(AlphaCanvas), null, null),
            ("arenaAccountsCanvas", typeof(ArenaAccounts), null, null),
            ("arenaNotDetected", null, null, null),
            ("arenaSetup", null, null, null),
            ("arenaTroubleshooting", null, "Arena Troubleshooting", Tutorials),
            ("colorSchemes", null, "Color Schemes", Settings),
            ("dataCanvas", typeof(HistoricalDataUI), null, null),
            ("displayControlCanvas", null, null, null),
            ("displaySettings", null, "Display", Settings),
            ("downloadCanvas", typeof(DownloadCanvas), null, null),
            ("feedbackCanvas", typeof(FeedbackMGR), "Feedback", Settings),
            ("goldDisplayCanvas", null, null, null),
            ("loginCanvas", typeof(LoginCanvas), null, null),
            ("mainMenuCanvas", typeof(MainMenu), null, null),
            ("nameSelectionCanvas", typeof(NameSelection), null, null),
            ("privacyPolicy", typeof(PrivacyPolicy), "Privacy Policy", Settings),
            ("resourceTools", null, null, null),
            ("underConstructionCanvas", null, null, null),
            ("updateCanvas", typeof(UpdateCanvas), null, null),
            ("vanguardOffer", null, null, null),
            ("vanguardPurchase", null, null, null),
            ("whatsNewCanvas", typeof(WhatsNewCanvas), null, null),
            ("profileCanvas", typeof(ProfileCanvas), "Profiles", Settings),
            ("badgesCanvas", typeof(BadgesCanvas), "Badges", Settings),
            ("dataManagementCanvas", typeof(DataManagementUI), "Data Management", Settings)
        };

        private static readonly string[] HeaderNames = { "settingsHeader", "tutorialsHeader", "tutorialProgramHeader", "dataHeader" };

        /// <summary>Prefab fields and the component each prefab carries.</summary>
        private static readonly Dictionary<string, Type> PrefabTable = new Dictionary<string, Type>
        {
            ["togglePrefab"] = typeof(ToggleControl),
            ["mainFeaturePrefab"] = typeof(WhatsNewDisplay),
            ["significantPrefab"] = typeof(WhatsNewDisplay),
            ["minorItemPrefab"] = typeof(WhatsNewDisplay)
        };

        /// <summary>
        /// The value events the scene wires in the inspector: a control field's onValueChanged calls the
        /// screen's method (with the new value when the method takes one).
        /// </summary>
        private static readonly (Type Owner, string Control, string Method)[] ValueEvents =
        {
            (typeof(LoginCanvas), "userNameInput", nameof(LoginCanvas.UserNameCheck)),
            (typeof(LoginCanvas), "passwordInput", nameof(LoginCanvas.PasswordCheck)),
            (typeof(LoginCanvas), "recoveryEmailInput", nameof(LoginCanvas.RecoveryEmailCheck)),
            (typeof(AccountSettingsCanvas), "displayNameInput", nameof(AccountSettingsCanvas.DisplayNameCheck)),
            (typeof(AccountSettingsCanvas), "recoveryEmailInput", nameof(AccountSettingsCanvas.RecoveryEmailCheck)),
            (typeof(AccountSettingsCanvas), "currentPasswordInput", nameof(AccountSettingsCanvas.PasswordCheck)),
            (typeof(AccountSettingsCanvas), "newPasswordInput", nameof(AccountSettingsCanvas.PasswordCheck)),
            (typeof(AccountSettingsCanvas), "confirmPasswordInput", nameof(AccountSettingsCanvas.PasswordCheck)),
            (typeof(AlphaCanvas), "alphaAcknowledgement", nameof(AlphaCanvas.CompleteCheck)),
            (typeof(AlphaCanvas), "dataSharingAcknowledgement", nameof(AlphaCanvas.CompleteCheck)),
            (typeof(AlphaCanvas), "ageVerification", nameof(AlphaCanvas.CompleteCheck)),
            (typeof(ArenaAccounts), "noneToggle", nameof(ArenaAccounts.NoneSelected)),
            (typeof(SettingsSwitcher), "settingsOptions", nameof(SettingsSwitcher.SettingsOptionSelected)),
            (typeof(TutorialMGR), "tutorialOptions", nameof(TutorialMGR.TutorialOptionSelected)),
            (typeof(WhatsNewCanvas), "featuresToggle", nameof(WhatsNewCanvas.ShowOnlyNewFeatures)),
            (typeof(WhatsNewCanvas), "significantToggle", nameof(WhatsNewCanvas.ShowSignificantChanges)),
            (typeof(WhatsNewCanvas), "allToggle", nameof(WhatsNewCanvas.ShowAllChanges)),
            (typeof(WorkspaceMGR), "displayDropdown", nameof(WorkspaceMGR.SelectDisplay)),
            (typeof(CardOfTheDay), "languages", nameof(CardOfTheDay.SetPreferredLanguage)),
            (typeof(CardOfTheDay), "ratingsAlways", nameof(CardOfTheDay.SetCommunityRatingsAlwaysShow))
        };

        private readonly Dictionary<Type, Component> singletons = new Dictionary<Type, Component>();
        private readonly Dictionary<string, GameObject> canvases = new Dictionary<string, GameObject>();
        private Dictionary<string, GameObject> headers;
        private readonly Queue<Component> unfilled = new Queue<Component>();
        private readonly Dictionary<string, string> assetFiles;
        private readonly Assembly dashboard = typeof(ScriptMGR).Assembly;

        private DashboardScene(string assetsFolder)
        {
            assetFiles = Directory.Exists(assetsFolder)
                ? Directory.GetFiles(assetsFolder, "*", SearchOption.AllDirectories)
                    .GroupBy(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant())
                    .ToDictionary(g => g.Key, g => g.First())
                : new Dictionary<string, string>();
        }

        /// <summary>The scene's ScriptMGR.</summary>
        public ScriptMGR Scripts { get; private set; }

        /// <summary>The scene's CanvasMGR.</summary>
        public CanvasMGR Canvases => Scripts.canvasMGR;

        /// <summary>Names of the canvases that are active now (the current screen, once a fade is done).</summary>
        public IReadOnlyList<string> ActiveCanvases => canvases.Where(c => c.Value != null && c.Value.activeSelf).Select(c => c.Key).ToList();

        /// <summary>The status line of the update screen (the startup steps write to it).</summary>
        public string UpdateStatus => ((TMP_Text)typeof(UpdateCanvas).GetField("statusMessage", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(Scripts.updateCanvas))?.text ?? "";

        /// <summary>The canvas object of a CanvasMGR field name (or extra canvas name).</summary>
        public GameObject Canvas(string name) => canvases[name];

        /// <summary>Whether the scene has a canvas of that name.</summary>
        public bool HasCanvas(string name) => canvases.ContainsKey(name);

        /// <summary>What the user sees: the background with its header, the active menu headers, then the active canvases.</summary>
        public IEnumerable<GameObject> ShownObjects() =>
            new[] { singletons[typeof(DefaultHeader)].gameObject }.Concat(headers.Values).Concat(canvases.Values).Where(go => go != null && go.activeInHierarchy);

        /// <summary>
        /// Resets the player loop and builds the scene. dataPath becomes Application.dataPath;
        /// contentFolder holds the Dashboard's Assets and Resources folders (beside this program).
        /// </summary>
        public static DashboardScene Load(string dataPath, string contentFolder = null)
        {
            contentFolder ??= AppContext.BaseDirectory;
            PlayerLoop.Reset();
            PlayerLoop.ExecutionOrder.Add(typeof(ScriptMGR));
            PlayerLoop.ExecutionOrder.Add(typeof(SettingsMGR));
            Application.dataPath = dataPath;
            Application.version = "1.0.0";
            Resources.RootFolder = Path.Combine(contentFolder, "Resources");
            var scene = new DashboardScene(Path.Combine(contentFolder, "Assets"));
            scene.Build();
            return scene;
        }

        private void Build()
        {
            var scriptObject = new GameObject(nameof(ScriptMGR));
            Scripts = scriptObject.AddComponent<ScriptMGR>();
            singletons[typeof(ScriptMGR)] = Scripts;

            // One object per manager (screens named on ScriptMGR live on their canvases).
            var screenTypes = new HashSet<Type>(CanvasTable.Where(c => c.Screen != null).Select(c => c.Screen))
            {
                typeof(CardOfTheDay), typeof(DataHeader)
            };
            FieldInfo[] registry = typeof(ScriptMGR).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (FieldInfo field in registry.Where(f => !screenTypes.Contains(f.FieldType)))
            {
                Add(new GameObject(field.FieldType.Name), field.FieldType);
            }
            Add(new GameObject("backgroundCanvas"), typeof(DefaultHeader));
            Add(singletons[typeof(DefaultHeader)].gameObject, typeof(BackgroundCanvas));

            // Headers and canvases, inactive at load but the update and download screens, which hide themselves in Start.
            headers = HeaderNames.ToDictionary(n => n, n => Inactive(new GameObject(n)));
            Add(headers["dataHeader"], typeof(DataHeader));
            foreach ((string name, Type screen, string display, string list) in CanvasTable)
            {
                var canvas = new GameObject(name);
                canvases[name] = canvas;
                if (name != "updateCanvas" && name != "downloadCanvas")
                {
                    canvas.SetActive(false);
                }
                var header = canvas.AddComponent<CanvasHeader>();
                header.displayName = display ?? name;
                header.menuHeader = list == Settings ? headers["settingsHeader"] : list == Tutorials ? headers["tutorialsHeader"] : name == "dataCanvas" ? headers["dataHeader"] : null;
                header.showBackButton = header.showMenuButton = header.showAccountDropdown = header.showSettingsButton = list != null || name == "mainMenuCanvas" || name == "dataCanvas";
                header.showAppControls = true;
                if (screen != null)
                {
                    Add(canvas, screen);
                }
            }
            var cardOfTheDay = new GameObject(nameof(CardOfTheDay));
            cardOfTheDay.transform.SetParent(canvases["mainMenuCanvas"].transform);
            Add(cardOfTheDay, typeof(CardOfTheDay));
            Animator flip = cardOfTheDay.AddComponent<Animator>();
            foreach (string trigger in new[] { "StartFlip", "StartWithSig" })
            {
                flip.AddEvent(trigger, 0.25f, nameof(CardOfTheDay.SwapCardShown));
            }
            foreach (string trigger in new[] { "EndFlip", "EndWithSig" })
            {
                flip.AddEvent(trigger, 0.25f, nameof(CardOfTheDay.CardFlipComplete));
            }

            // The fade objects: their animation calls TriggerSwap at the black point, then TransitionComplete.
            CanvasMGR canvasMGR = (CanvasMGR)singletons[typeof(CanvasMGR)];
            canvasMGR.fadeTotal = Fade("fadeTotal", true);
            canvasMGR.fadePartial = Fade("fadePartial", false);
            foreach (FieldInfo field in typeof(CanvasMGR).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(GameObject)))
            {
                if (canvases.TryGetValue(field.Name, out GameObject canvas) || headers.TryGetValue(field.Name, out canvas))
                {
                    field.SetValue(canvasMGR, canvas);
                }
            }
            canvasMGR.settingsCanvases = Headers(Settings);
            canvasMGR.tutorialCanvases = Headers(Tutorials);

            // ScriptMGR's registry, then every other inspector field.
            foreach (FieldInfo field in registry)
            {
                field.SetValue(Scripts, singletons[field.FieldType]);
            }
            while (unfilled.Count > 0)
            {
                Fill(unfilled.Dequeue());
            }
            // The workspace's display dropdown sits in the data header, beside the back button.
            ((Component)typeof(WorkspaceMGR).GetField("displayDropdown", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(singletons[typeof(WorkspaceMGR)])).transform.SetParent(headers["dataHeader"].transform);
        }

        private CanvasHeader[] Headers(string list) =>
            CanvasTable.Where(c => c.List == list).Select(c => canvases[c.Name].GetComponent<CanvasHeader>()).ToArray();

        private GameObject Fade(string name, bool active)
        {
            var fade = new GameObject(name);
            fade.SetActive(active);
            Add(fade, typeof(FadeCanvas));
            Animator animator = fade.AddComponent<Animator>();
            animator.AddEvent(null, 0.3f, nameof(FadeCanvas.TriggerSwap));
            animator.AddEvent(null, 0.6f, nameof(FadeCanvas.TransitionComplete));
            return fade;
        }

        private static GameObject Inactive(GameObject go)
        {
            go.SetActive(false);
            return go;
        }

        /// <summary>Adds a scene component (one per type) whose fields are filled later.</summary>
        private Component Add(GameObject go, Type type)
        {
            Component c = go.AddComponent(type);
            singletons.TryAdd(type, c);
            unfilled.Enqueue(c);
            return c;
        }

        /// <summary>Fills the null serialized fields of a component the way the scene holds them.</summary>
        private void Fill(Component owner)
        {
            for (Type t = owner.GetType(); t != null && t.Assembly == dashboard; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = (f.IsPublic && !f.IsDefined(typeof(NonSerializedAttribute))) || f.IsDefined(typeof(SerializeField));
                    if (!serialized || f.IsInitOnly)
                    {
                        continue;
                    }
                    object value = f.GetValue(owner);
                    Type ft = f.FieldType;
                    if (typeof(Object).IsAssignableFrom(ft) && (value == null || (Object)value == null))
                    {
                        f.SetValue(owner, Create(owner, f.Name, ft));
                    }
                    else if (ft.IsArray && typeof(Object).IsAssignableFrom(ft.GetElementType()) && (value == null || ((Array)value).Length == 0))
                    {
                        f.SetValue(owner, CreateArray(owner, f.Name, ft.GetElementType()));
                    }
                }
            }
            foreach ((Type _, string control, string method) in ValueEvents.Where(e => e.Owner == owner.GetType()))
            {
                Wire(owner, control, method);
            }
            if (owner is RatingsBar bar)
            {
                string kind = bar.name.Replace("Ratings", "");
                typeof(RatingsBar).GetField("ratingType", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(bar, Enum.Parse(typeof(RatingType), kind, true));
                // Its average text is named after the bar (designRatingsDisplay...), so show tells the three apart.
                ((Component)typeof(RatingsBar).GetField("ratingDisplay", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bar)).gameObject.name = bar.name + "Display";
            }
            if (owner is CardOfTheDay)
            {
                var languages = (TMP_Dropdown)typeof(CardOfTheDay).GetField("languages", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(owner);
                languages?.options.AddRange(Enum.GetNames(typeof(LanguageVersion)).Select(n => new TMP_Dropdown.OptionData(n)));
            }
        }

        private static void Wire(Component owner, string control, string methodName)
        {
            FieldInfo field = owner.GetType().GetField(control, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo method = owner.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public);
            void Call(object value) => method.Invoke(owner, method.GetParameters().Length == 0 ? Array.Empty<object>() : new[] { value });
            switch (field?.GetValue(owner))
            {
                case TMP_InputField input:
                    input.onValueChanged.AddListener(v => Call(v));
                    break;
                case UnityEngine.UI.Toggle toggle:
                    toggle.onValueChanged.AddListener(v => Call(v));
                    break;
                case TMP_Dropdown dropdown:
                    dropdown.onValueChanged.AddListener(v => Call(v));
                    break;
            }
        }

        private object Create(Component owner, string name, Type type)
        {
            if (type == typeof(GameObject))
            {
                return PrefabTable.TryGetValue(name, out Type component) ? Prefab(name, component) : Child(owner, name);
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return Child(owner, name).transform;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (singletons.TryGetValue(type, out Component existing))
                {
                    return existing;
                }
                Component control = Control(Child(owner, name), type);
                if (control is PanelRenderer panel)
                {
                    panel.visualTreeAsset = (VisualTreeAsset)Asset(owner is HistoricalDataUI ? "Workspace" : owner.GetType().Name.Replace("UI", ""), typeof(VisualTreeAsset));
                }
                return control;
            }
            return Asset(name, type);
        }

        private Array CreateArray(Component owner, string name, Type element)
        {
            List<object> items;
            if (element == typeof(Badge))
            {
                items = Enum.GetValues(typeof(BadgeDesign)).Cast<BadgeDesign>().Select(design =>
                {
                    var badge = (Badge)Control(Child(owner, "badge" + design), typeof(Badge));
                    badge.assignedBadge = design;
                    return (object)badge;
                }).ToList();
            }
            else
            {
                int count = element == typeof(RatingsStar) ? 5 : 1;
                items = Enumerable.Range(1, count).Select(i => Create(owner, name + i, element)).ToList();
            }
            Array array = Array.CreateInstance(element, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                array.SetValue(items[i], i);
            }
            return array;
        }

        /// <summary>A control on its own GameObject; its own fields are filled in turn.</summary>
        private Component Control(GameObject go, Type type)
        {
            Type concrete = type == typeof(Graphic) ? typeof(UnityEngine.UI.Image) : type == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : type;
            Component c = go.AddComponent(concrete);
            if (c is MenuPanel)
            {
                go.AddComponent<Animator>();
            }
            if (c.GetType().Assembly == dashboard)
            {
                unfilled.Enqueue(c);
            }
            return c;
        }

        private static GameObject Child(Component owner, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(owner.transform);
            return go;
        }

        private GameObject Prefab(string name, Type component)
        {
            var prefab = new GameObject(name);
            Control(prefab, component);
            PlayerLoop.MarkAsPrefab(prefab);
            return prefab;
        }

        /// <summary>An asset field gets its file by name (a suffix such as Asset, Json, Texture or Image aside).</summary>
        private Object Asset(string name, Type type)
        {
            string key = name.ToLowerInvariant();
            string file = new[] { key, Strip(key, "asset"), Strip(key, "json"), Strip(key, "texture"), Strip(key, "image"), key.Replace("default", "") }
                .Select(k => assetFiles.TryGetValue(k, out string f) ? f : null).FirstOrDefault(f => f != null);
            if (type == typeof(Material))
            {
                return new Material(Shader.Find(name));
            }
            if (type == typeof(WhatsNewCatalog))
            {
                var catalog = (WhatsNewCatalog)Activator.CreateInstance(typeof(WhatsNewCatalog), true);
                catalog.name = "WhatsNewCatalog";
                if (file != null)
                {
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(file), catalog);
                }
                return catalog;
            }
            if (file == null)
            {
                Debug.LogWarning($"Scene: no asset file for field '{name}' ({type.Name}).");
                return null;
            }
            if (type == typeof(VisualTreeAsset))
            {
                return VisualTreeAsset.Load(file);
            }
            if (type == typeof(TextAsset))
            {
                return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) };
            }
            var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(file) };
            texture.LoadImage(File.ReadAllBytes(file));
            if (type == typeof(Sprite))
            {
                return new Sprite { name = texture.name };
            }
            return typeof(Texture).IsAssignableFrom(type) ? texture : null;
        }

        private static string Strip(string s, string suffix) => s.EndsWith(suffix, StringComparison.Ordinal) ? s.Substring(0, s.Length - suffix.Length) : s;
    }
}
