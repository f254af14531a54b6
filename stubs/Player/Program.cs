// Stand-in for the engine's player: the short example that does the engine's part. It runs the
// game's [RuntimeInitializeOnLoadMethod] hooks in load-type order, loads the first scene, runs
// frames, takes the user's input from a script file or standard input, and prints the screen.
//
// Commands, one a line:  click <name|class|text>   type <field name|label> <text>   key <KeyCode>
//   wait <frames> | wait <seconds>s   waitfor <text> [seconds]   print [document]   quit   # comment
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

        static bool Run(string line)
        {
            var parts = line.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "quit": return false;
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
                    {
                        var el = Find(arg);
                        if (el == null) Console.WriteLine($"[player] nothing shown matches '{arg}'");
                        else { UIInput.Click(el); Frame(); }
                        return true;
                    }
                case "type":
                    {
                        var p = arg.Split(' ', 2);
                        var field = Shown().OfType<TextField>().FirstOrDefault(t => t.name == p[0] || t.label == p[0]);
                        if (field == null) Console.WriteLine($"[player] no text field '{p[0]}'");
                        else { UIInput.Type(field, p.Length > 1 ? p[1] : ""); Frame(); }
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

        static bool Displayed(VisualElement e)
        {
            for (var p = e; p != null; p = p.parent)
                if (p.resolvedStyle.display == DisplayStyle.None || !p.visible) return false;
            return true;
        }

        static IEnumerable<VisualElement> All(VisualElement e)
        {
            yield return e;
            foreach (var c in e.hierarchy.Children())
                foreach (var d in All(c)) yield return d;
        }

        static IEnumerable<VisualElement> Shown()
            => UIDocument.Live.Where(d => d.isActiveAndEnabled).Reverse().SelectMany(d => All(d.rootVisualElement)).Where(Displayed);

        static string Text(VisualElement e) => e is TextField tf ? tf.value : e is TextElement te ? te.text : null;

        /// <summary>The shown element with that name, then with that text, then with that class.</summary>
        public static VisualElement Find(string what)
        {
            var shown = Shown().ToList();
            return shown.FirstOrDefault(e => e.name == what)
                ?? shown.FirstOrDefault(e => Text(e) == what)
                ?? shown.FirstOrDefault(e => Text(e)?.Contains(what) == true)
                ?? shown.FirstOrDefault(e => e.ClassListContains(what));
        }

        /// <summary>The UI Toolkit tree of every live document (or of those whose object's name holds the filter):
        /// names, classes, texts, and what is hidden.</summary>
        public static string Screen(string filter = "")
        {
            var sb = new StringBuilder();
            foreach (var doc in UIDocument.Live.Where(d => d.isActiveAndEnabled && d.gameObject.name.Contains(filter ?? "")))
            {
                sb.AppendLine($"== {doc.gameObject.name} ({SceneManager.GetActiveScene().name})");
                Dump(doc.rootVisualElement, 1, sb);
            }
            return sb.ToString();
        }

        static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            bool hidden = e.resolvedStyle.display == DisplayStyle.None || !e.visible;
            var classes = string.Concat(e.GetClasses().Select(c => "." + c));
            var text = Text(e);
            sb.Append(' ', depth * 2).Append(string.IsNullOrEmpty(e.name) ? e.GetType().Name : "#" + e.name).Append(classes);
            if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            if (hidden) { sb.AppendLine(" [hidden]"); return; }
            sb.AppendLine();
            foreach (var c in e.hierarchy.Children()) Dump(c, depth + 1, sb);
        }
    }
}
