// Stand-in for the engine's player: the short example that does the engine's part. It runs the
// game's [RuntimeInitializeOnLoadMethod] hooks in load-type order, loads the first scene, runs
// frames, takes the user's input from a script file or standard input, and prints the screen.
//
// Commands, one a line:  click <element> [at X%[,Y%]]   hover <element>   type <field> <text>   key <KeyCode>
//   wait <frames> | wait <seconds>s   waitfor <text> [seconds]   print [document|layer|3D]   quit   # comment
// An <element> is a name, a text (whole, then part) or a class; a <field> is a text field's name, label, class
// or placeholder ("quoted" when it has spaces). Both look in every shown document and in the layers added to
// a panel outside the documents (tips, menus), top part first, as print lists them; a leading "@part" looks in
// one document or layer only, a leading "#N" takes the N-th match: click @Settings #3 ur-slider-track at 90%
//   tap [<holder>/]<text>   (a 3D object of the scene: its clickable collider, found by the text or name in its object's
//   tree, under an object named holder, waited for up to 30 s; the pointer goes over it, presses and lets go)   scene [holder]   (the 3D texts shown)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace Player
{
    public static class Program
    {
        static Assembly game;

        public static int Main(string[] args)
        {
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--server" && i + 1 < args.Length) Environment.SetEnvironmentVariable("GAME_SERVER_URL", args[++i]);
                else if (args[i] == "--data" && i + 1 < args.Length) Application.persistentDataPath = args[++i];
                else if (args[i] == "--quiet") UnityEngine.Debug.PrintLogs = false;
                else script = args[i];
            }
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GAME_SERVER_URL")))
                Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:5080");

            Start();
            var input = script == null ? Console.In : new StreamReader(script);
            string line;
            while (!Application.QuitRequested && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (!Run(line)) break;
            }
            Application.Quit();
            return 0;
        }

        /// <summary>The engine's start: hooks before the first scene, the scene, then the hooks after it.</summary>
        public static void Start()
        {
            game = typeof(Data).Assembly;
            Assets.Init(game);
            UR.Bootstrap.UIBootstrap.ScreenMounted += Mounted;
            foreach (var (scene, roots) in Scenes.All)
                SceneManager.Register(scene, () => Build(roots));
            foreach (var (path, active, components) in Scenes.Prefabs)
                Resources.Register(path, () => EngineLoop.AsPrefab(Make(path.Substring(path.LastIndexOf('/') + 1), components), active));
            RunHooks(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                     RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadScene(Scenes.First);
            RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunHooks(params RuntimeInitializeLoadType[] order)
        {
            var hooks = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            foreach (var type in order)
                foreach (var (m, _) in hooks.Where(x => x.a.loadType == type))
                {
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
                }
        }

        // As the engine loads a scene: every object is made first, then their references are filled as the asset holds
        // them (so one may reference another root), then they wake, so an Awake finds the whole scene.
        static void Build((string name, string[] components)[] roots)
        {
            var made = roots.Select(r => (go: Assets.Make(r.name, r.components), r.components)).ToList();
            sceneRoots = made.SelectMany(m => m.go.GetComponents<Component>()).Where(c => !(c is Transform)).ToList();
            foreach (var (go, entries) in made) Assets.Fill(go, new Assets.Build(entries, sceneRoots));
            foreach (var (go, entries) in made) if (!entries.Contains(Scenes.Inactive)) go.SetActive(true);
        }
        static List<Component> sceneRoots = new List<Component>();

        /// <summary>A prefab under Resources: its object, filled as its asset holds it, out of every scene.</summary>
        static GameObject Make(string name, string[] components)
        {
            var go = Assets.Make(name, components);
            Assets.Fill(go, new Assets.Build(components, null));
            return go;
        }

        /// <summary>A screen that the game mounts at run time (UIBootstrap) gets what its asset holds, as the scene's objects do.</summary>
        static void Mounted(string id, GameObject go)
        {
            var entries = Scenes.Mounted.FirstOrDefault(m => m.name == id).components ?? new string[0];
            foreach (var t in entries.Where(e => !Assets.IsReference(e)).Select(Assets.Type).Where(t => t != null && go.GetComponent(t) == null))
                go.AddComponent(t);
            Assets.Fill(go, new Assets.Build(entries, sceneRoots));
        }

        /// <summary>Runs one frame, pacing the loop at about 60 frames a second of real time.</summary>
        public static void Frame()
        {
            EngineLoop.Frame();
            Thread.Sleep(16);
        }

        public static bool Run(string line)
        {
            var parts = line.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "quit": return false;
                case "scene": Console.Write(Scene3D(arg)); return true;
                case "tap":
                    {
                        var end = DateTime.UtcNow.AddSeconds(30);
                        Collider target;
                        while ((target = Pointable(arg)) == null && DateTime.UtcNow < end && !Application.QuitRequested) Frame();
                        if (target == null) { Console.WriteLine($"[player] no 3D object shown matches '{arg}' within 30 s"); return true; }
                        var cam = Camera.main;
                        var sp = cam != null ? cam.WorldToScreenPoint(target.bounds.center) : Vector3.zero;
                        InputState.MousePosition = FreeSpot(sp.z > 0f ? new Vector2(sp.x, sp.y) : new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f));
                        InputState.PointedCollider = target;
                        Frame();
                        InputState.PressMouse(0); Frame();
                        InputState.ReleaseMouse(0); Frame();
                        InputState.PointedCollider = null;
                        return true;
                    }
                case "print": Console.Write(Screen(arg)); return true;
                case "wait":
                    if (arg.EndsWith("s") && float.TryParse(arg.TrimEnd('s'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var secs))
                    { var end = DateTime.UtcNow.AddSeconds(secs); while (DateTime.UtcNow < end && !Application.QuitRequested) Frame(); }
                    else for (int n = int.TryParse(arg, out var f) ? f : 1; n > 0 && !Application.QuitRequested; n--) Frame();
                    return true;
                case "waitfor":
                    {
                        var words = arg.Split(' ');
                        float l = 0; bool timed = words.Length > 1 && float.TryParse(words[^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out l);
                        float limit = timed ? l : 30f;
                        var text = timed ? string.Join(" ", words[..^1]) : arg;
                        var end = DateTime.UtcNow.AddSeconds(limit);
                        while (Find(text) == null && DateTime.UtcNow < end && !Application.QuitRequested) Frame();
                        Console.WriteLine(Find(text) == null ? $"[player] '{text}' did not show within {limit} s" : $"[player] '{text}' is shown");
                        return true;
                    }
                case "click":
                case "hover":
                    {
                        var what = arg;
                        float? px = null, py = null;
                        var at = System.Text.RegularExpressions.Regex.Match(what, @"\s+at\s+(\d+(?:\.\d+)?)%(?:\s*,\s*(\d+(?:\.\d+)?)%)?$");
                        if (parts[0] == "click" && at.Success)
                        {
                            px = float.Parse(at.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) / 100f;
                            if (at.Groups[2].Success) py = float.Parse(at.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) / 100f;
                            what = what.Substring(0, at.Index);
                        }
                        var el = Find(what);
                        if (el == null) { Console.WriteLine($"[player] nothing shown matches '{what}'"); return true; }
                        if (parts[0] == "hover") UIInput.Hover(el);
                        else
                        {
                            var b = el.worldBound;
                            if (px == null) UIInput.Click(el);
                            else UIInput.Click(el, new Vector2(b.x + b.width * px.Value, b.y + b.height * (py ?? 0.5f)));
                        }
                        Frame();
                        return true;
                    }
                case "type":
                    {
                        var (scope, nth, rest) = Selector(arg);
                        string name, text;
                        if (rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0) { int q = rest.IndexOf('"', 1); name = rest.Substring(1, q - 1); text = rest.Substring(q + 1).TrimStart(); }
                        else { var p = rest.Split(' ', 2); name = p[0]; text = p.Length > 1 ? p[1] : ""; }
                        var fields = Shown(scope).OfType<TextField>().ToList();
                        var field = Pick(nth, fields.Where(t => t.name == name), fields.Where(t => t.label == name),
                                         fields.Where(t => t.ClassListContains(name)), fields.Where(t => Placeholders(t).Any(p => p == name)),
                                         fields.Where(t => Placeholders(t).Any(p => p.Contains(name))));
                        if (field == null) Console.WriteLine($"[player] no text field '{name}'");
                        else { UIInput.Type(field, text); Frame(); }
                        return true;
                    }
                case "key":
                    if (!Enum.TryParse<KeyCode>(arg, true, out var key)) { Console.WriteLine($"[player] no key '{arg}'"); return true; }
                    InputState.Press(key);
                    var focused = UIDocument.Live.LastOrDefault()?.rootVisualElement;
                    if (focused?.panel?.focusController?.focusedElement is VisualElement fe) focused = fe;
                    if (focused != null) UIInput.Key(focused, key);
                    Frame();
                    InputState.Release(key);
                    return true;
                default:
                    Console.WriteLine($"[player] unknown command '{parts[0]}'");
                    return true;
            }
        }

        /// <summary>The leading "@part" (one document or layer) and "#N" (the N-th match) of a command's argument.</summary>
        static (string scope, int nth, string rest) Selector(string arg)
        {
            string scope = null; int nth = 1;
            while (true)
            {
                var p = arg.Split(' ', 2);
                if (p.Length < 2) break;
                if (p[0].Length > 1 && p[0][0] == '@') scope = p[0].Substring(1);
                else if (p[0].Length > 1 && p[0][0] == '#' && int.TryParse(p[0].Substring(1), out var n) && n > 0) nth = n;
                else break;
                arg = p[1].TrimStart();
            }
            return (scope, nth, arg);
        }

        /// <summary>The N-th of the matches, taken kind by kind in that order (each kind top part first).</summary>
        static T Pick<T>(int nth, params IEnumerable<T>[] kinds) where T : class
            => kinds.SelectMany(k => k).Distinct().Skip(nth - 1).FirstOrDefault();

        // a field's placeholder: its own, or a text inside it (besides its label and its value)
        static IEnumerable<string> Placeholders(TextField t)
        {
            if (!string.IsNullOrEmpty(t.textEdition.placeholder)) yield return t.textEdition.placeholder;
            foreach (var d in All(t).OfType<TextElement>())
                if ((VisualElement)d != t && d != t.labelElement && d.parent != t.labelElement && !string.IsNullOrEmpty(d.text) && d.text != t.value) yield return d.text;
        }

        static bool Hidden(VisualElement e) => e.resolvedStyle.display == DisplayStyle.None || !e.visible;

        static IEnumerable<VisualElement> All(VisualElement e)
        {
            yield return e;
            foreach (var c in e.hierarchy.Children())
                foreach (var d in All(c)) yield return d;
        }

        /// <summary>The 3D texts (TextMeshPro) shown in a scene object's tree.</summary>
        static IEnumerable<string> Texts(GameObject go)
            => go.GetComponentsInChildren<TMPro.TMP_Text>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t));

        /// <summary>A scene object's object tree: its 3D texts and the names of its objects.</summary>
        static IEnumerable<string> Words(GameObject go)
            => Texts(go).Concat(go.GetComponentsInChildren<Transform>(false).Select(t => t.name));

        /// <summary>The object that a clickable collider belongs to: the child of its holder (a layout) that holds it.</summary>
        static GameObject Owner(Collider c)
        {
            var t = c.transform;
            while (t.parent != null && t.parent.parent != null && t.parent.GetComponent<MonoBehaviour>() == null) t = t.parent;
            return t.parent != null ? t.parent.gameObject : t.gameObject;
        }

        static IEnumerable<Collider> Clickable()
            => EngineLoop.AllObjects(false).OfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && (c.CompareTag("Clickable") || c.CompareTag("LongClickable")));

        /// <summary>The first shown clickable collider whose object's tree holds the text (exactly, then in part), under an object named holder.</summary>
        static Collider Pointable(string what)
        {
            var slash = what.IndexOf('/');
            var holder = slash > 0 ? what.Substring(0, slash) : null;
            var text = slash > 0 ? what.Substring(slash + 1) : what;
            var found = Clickable().Where(c => holder == null || c.GetComponentsInParent<Transform>(true).Any(t => t.name == holder)).ToList();
            return found.FirstOrDefault(c => Words(Owner(c)).Any(w => w == text)) ?? found.FirstOrDefault(c => Words(Owner(c)).Any(w => w.Contains(text)));
        }

        /// <summary>Whether a UI Toolkit element (not a panel's bare root) is under the screen point.</summary>
        static bool OverUI(Vector2 screen)
            => UIDocument.Live.Where(d => d.isActiveAndEnabled && d.rootVisualElement?.panel != null).Any(d =>
            {
                var root = d.rootVisualElement;
                var picked = root.panel.Pick(RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, UnityEngine.Screen.height - screen.y)));
                return picked != null && picked != root;
            });

        /// <summary>The screen point itself when no UI covers it, else the nearest point of the screen that the UI leaves free
        /// (where the user would click the object's visible part).</summary>
        static Vector3 FreeSpot(Vector2 at)
        {
            if (!OverUI(at)) return at;
            float w = UnityEngine.Screen.width, h = UnityEngine.Screen.height;
            var free = Enumerable.Range(0, 24 * 24).Select(i => new Vector2((i % 24 + 0.5f) * w / 24f, (i / 24 + 0.5f) * h / 24f))
                .Where(p => !OverUI(p)).OrderBy(p => Vector2.Distance(p, at)).ToList();
            return free.Count > 0 ? (Vector3)free[0] : (Vector3)at;
        }

        /// <summary>The clickable 3D objects shown, by holder: their texts.</summary>
        public static string Scene3D(string holder = "")
        {
            var sb = new StringBuilder();
            foreach (var g in Clickable().Select(Owner).Distinct().GroupBy(o => o.transform.parent != null ? o.transform.parent.name : "")
                         .Where(g => string.IsNullOrEmpty(holder) || g.Key == holder))
            {
                sb.AppendLine($"== {g.Key} ({SceneManager.GetActiveScene().name}, 3D)");
                foreach (var o in g)
                    sb.AppendLine("  " + string.Join(" | ", Texts(o)));
            }
            return sb.ToString();
        }

        static IEnumerable<VisualElement> Displayed(VisualElement e)
        {
            if (Hidden(e)) yield break;
            yield return e;
            foreach (var c in e.hierarchy.Children())
                foreach (var d in Displayed(c)) yield return d;
        }

        /// <summary>What the panels show, top part first: each panel's documents and the layers added to the panel
        /// outside every document (tips, menus), by the name print gives them.</summary>
        static List<(string name, VisualElement root)> Parts()
        {
            var docs = UIDocument.Live.Where(d => d.isActiveAndEnabled).ToList();
            var panels = docs.Select(d => d.rootVisualElement.panel).Where(p => p != null).Distinct()
                .OrderByDescending(p => (p as Panel)?.settings?.sortingOrder ?? 0).ToList();
            var parts = new List<(string, VisualElement)>();
            foreach (var panel in panels)
                foreach (var c in panel.visualTree.hierarchy.Children().Reverse())
                {
                    var doc = docs.FirstOrDefault(d => d.rootVisualElement == c);
                    parts.Add((doc != null ? doc.gameObject.name : "layer " + (string.IsNullOrEmpty(c.name) ? c.GetClasses().FirstOrDefault() ?? c.GetType().Name : c.name), c));
                }
            return parts;
        }

        static IEnumerable<VisualElement> Shown(string scope = null)
            => Parts().Where(p => scope == null || p.name.Contains(scope)).SelectMany(p => Displayed(p.root));

        static string Text(VisualElement e) => e is TextField tf ? tf.value : e is TextElement te ? te.text : null;

        /// <summary>The shown element with that name, then with that text, then containing it, then with that class;
        /// a leading "@part" looks in one document or layer, a leading "#N" takes the N-th match.</summary>
        public static VisualElement Find(string what)
        {
            var (scope, nth, rest) = Selector(what);
            var shown = Shown(scope).ToList();
            return Pick(nth, shown.Where(e => e.name == rest), shown.Where(e => Text(e) == rest),
                        shown.Where(e => Text(e)?.Contains(rest) == true), shown.Where(e => e.ClassListContains(rest)));
        }

        /// <summary>The UI Toolkit tree of every shown document and layer, top part first (or of those whose name
        /// holds the filter): names, classes, texts, and what is hidden.</summary>
        public static string Screen(string filter = "")
        {
            var sb = new StringBuilder();
            foreach (var (name, root) in Parts().Where(p => p.name.Contains(filter ?? "")))
            {
                sb.AppendLine($"== {name} ({SceneManager.GetActiveScene().name})");
                Dump(root, 1, sb);
            }
            // the texts that the cameras show in the scene itself (a reward's amount, a 3D card's lines), as "3D texts"
            var texts = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>().Where(t => t.enabled && t.text.Length > 0).ToList();
            if (texts.Count > 0 && "3D texts".Contains(filter ?? ""))
            {
                sb.AppendLine($"== 3D texts ({SceneManager.GetActiveScene().name})");
                foreach (var t in texts) sb.Append("  ").Append(PathOf(t.transform)).Append(" \"").Append(t.text.Replace("\n", "\\n")).AppendLine("\"");
            }
            return sb.ToString();
        }

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            var classes = string.Concat(e.GetClasses().Select(c => "." + c));
            var text = Text(e);
            sb.Append(' ', depth * 2).Append(string.IsNullOrEmpty(e.name) ? e.GetType().Name : "#" + e.name).Append(classes);
            if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            else if (e is TextField tf && !string.IsNullOrEmpty(tf.textEdition.placeholder)) sb.Append(" (\"").Append(tf.textEdition.placeholder).Append("\")");
            if (Hidden(e)) { sb.AppendLine(" [hidden]"); return; }
            sb.AppendLine();
            foreach (var c in e.hierarchy.Children()) Dump(c, depth + 1, sb);
        }
    }
}
