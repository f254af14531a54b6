// Stand-in for the engine's asset data: what a scene's or a prefab's asset holds in its objects'
// serialized fields. The Player makes an object's components from the entries of Scenes.cs, then
// fills the serialized references the way the asset holds them (see Scenes.cs for the entries):
//   - a component that Scenes.Parts names (a prefab nested in many assets) gets, wherever it is made or filled,
//     the other components and the entries its prefab holds;
//   - serialized: public or [SerializeField] instance fields (not static, readonly, [NonSerialized],
//     [HideInInspector], [SerializeReference]) of the game's own components and assets;
//   - a UIDocument field: the object's own document (else one up its parents, else one added to it);
//     every document gets the project's one PanelSettings (blank);
//   - a component of the type of one that an object was made for (a part pointing back at its view): that one;
//   - a component whose type keeps a static instance of itself (a singleton, a manager) and already
//     exists: that object; a component that a root of the scene being built holds: that root;
//   - a uGUI part (UnityEngine.UI, UGUI text, RectTransform, Canvas, ...): left empty, as the UI Toolkit views'
//     assets hold no uGUI canvas (an entry may still name one);
//   - else a GameObject, Transform or component field: a child object named as the field holding that
//     type, its own fields filled in turn (as prefabs nest), down to Depth levels (a renderer with a blank
//     material); a GameObject field named as a prefab: the same object made as a prefab asset (out of
//     the scene, never woken, for the code to clone), holding the game's component named as the field
//     if there is one (rewardPrefab: a RewardPrefab);
//   - a StyleSheet, PanelSettings or ScriptableObject field: a blank asset (its own fields filled);
//   - art (Sprite, Texture, AudioClip, Material, Font, Mesh, VideoClip, ...): a blank placeholder;
//   - an array or List: empty, or the length that an entry names, each element made as above.
// PLAYER_ASSETS_LOG=1 prints every serialized field met, with its value before the fill ("(entry)": named in Scenes.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Player
{
    public static class Assets
    {
        /// <summary>How deep the objects made for fields nest below the object that the scene or prefab lists.</summary>
        public const int Depth = 4;
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static Assembly game;
        static readonly bool Log = Environment.GetEnvironmentVariable("PLAYER_ASSETS_LOG") == "1";
        static PanelSettings panelSettings;
        // the project's one PanelSettings: every document's, and every PanelSettings field's
        static PanelSettings BlankPanelSettings => panelSettings ??= Blank<PanelSettings>("PanelSettings");
        // the components whose fields are being filled, outermost first: a field of one's type references it (a part pointing back at its view)
        static readonly List<Component> filling = new List<Component>();

        public static void Init(Assembly gameAssembly) { game = gameAssembly; }

        /// <summary>One entry "Owner.field=Type", "Owner.field[N]", "Owner.field[N]=Type" or "Owner.field=None"; an array's
        /// "[N]@x,y,z" lays its N objects in a row, element i in a slot at i times (x,y,z) in its owner's space ("[N]@a,b,c,x,y,z": from
        /// (a,b,c) on; "field@x,y,z": the object at (x,y,z)); "=Type+Other": the object holds both; "...#Tag": its tag;
        /// "=Holder>Type": it sits in an object of its own holding the Holder components; "=this": a component on the owner's own
        /// object; an entry ending in " (inactive)" leaves the object it makes inactive, as the asset has it (the game shows it).</summary>
        internal sealed class Rule
        {
            public string owner, field, type, tag, plate;
            public int length = -1;
            public bool inactive;
            public Vector3? step;
            public Vector3 origin;
            public string[] extra = new string[0];
            public static Rule Parse(string entry)
            {
                bool inactive = entry.EndsWith(" " + Scenes.Inactive);
                if (inactive) entry = entry.Substring(0, entry.Length - Scenes.Inactive.Length - 1);
                var at = entry.IndexOf('@');
                Vector3? step = null, r0 = null;
                if (at >= 0)
                {
                    var end = entry.IndexOf('=', at);
                    var v = (end < 0 ? entry.Substring(at + 1) : entry.Substring(at + 1, end - at - 1)).Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    step = new Vector3(v[0], v[1], v[2]);
                    if (v.Length >= 6) { r0 = step; step = new Vector3(v[3], v[4], v[5]); }
                    entry = entry.Substring(0, at) + (end < 0 ? "" : entry.Substring(end));
                }
                var r = ParseRef(entry);
                // "...#Tag": the child's tag; "Holder>Type...": the child sits in an object of its own holding the Holder components
                if (r.type != null && r.type.Contains('#')) { r.tag = r.type.Substring(r.type.IndexOf('#') + 1); r.type = r.type.Substring(0, r.type.IndexOf('#')); }
                if (r.type != null && r.type.Contains('>')) { r.plate = r.type.Substring(0, r.type.IndexOf('>')); r.type = r.type.Substring(r.type.IndexOf('>') + 1); }
                if (r.type != null && r.type.Contains('+')) { var ts = r.type.Split('+'); r.type = ts[0]; r.extra = ts.Skip(1).ToArray(); }
                r.inactive = inactive; r.step = step; r.origin = r0 ?? Vector3.zero;
                return r;
            }
            static Rule ParseRef(string entry)
            {
                var eq = entry.IndexOf('=');
                var lhs = eq < 0 ? entry : entry.Substring(0, eq);
                var r = new Rule { type = eq < 0 ? null : entry.Substring(eq + 1).Trim() };
                var br = lhs.IndexOf('[');
                if (br >= 0) { r.length = int.Parse(lhs.Substring(br + 1, lhs.IndexOf(']') - br - 1)); lhs = lhs.Substring(0, br); }
                var dot = lhs.LastIndexOf('.');
                r.owner = lhs.Substring(0, dot); r.field = lhs.Substring(dot + 1);
                return r;
            }
            public bool Holds(Type t, string f) => f == field && Is(t, owner);
        }

        /// <summary>Whether the type, or one of its base types, has that name (short or full).</summary>
        static bool Is(Type t, string name)
        {
            for (; t != null; t = t.BaseType) if (t.Name == name || t.FullName == name) return true;
            return false;
        }

        /// <summary>What one scene object or prefab is built with: its entries and the scene's roots it may reference.</summary>
        public sealed class Build
        {
            internal readonly List<Rule> rules;
            internal readonly IList<Component> roots;
            public Build(IEnumerable<string> entries, IList<Component> sceneRoots)
            {
                rules = entries.Where(IsReference).Select(Rule.Parse).ToList();
                roots = sceneRoots ?? new List<Component>();
            }
        }

        /// <summary>A component entry names a type; a reference entry holds '=', '[' or '@', or ends in " (inactive)".</summary>
        public static bool IsReference(string entry) => entry.Contains('=') || entry.Contains('[') || entry.Contains('@') || entry.EndsWith(" " + Scenes.Inactive);

        /// <summary>A type by its full name, else by its short name among the game's and the engine's types.</summary>
        public static Type Type(string name)
            => game.GetType(name) ?? typeof(GameObject).Assembly.GetType(name)
               ?? (byName ??= game.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes()).Where(t => typeof(Object).IsAssignableFrom(t))
                       .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First())).GetValueOrDefault(name);
        static Dictionary<string, Type> byName;

        /// <summary>An inactive object with the components its entries name (not filled yet).</summary>
        public static GameObject Make(string name, IEnumerable<string> entries)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (var typeName in entries.Where(e => !IsReference(e) && e != Scenes.Inactive))
            {
                var t = Type(typeName);
                if (t == null) { Console.Error.WriteLine($"[player] object {name}: no component {typeName} in this build"); continue; }
                go.AddComponent(t);
            }
            return go;
        }

        /// <summary>Fills the serialized references of the object's components (and of what is made for them).</summary>
        public static void Fill(GameObject go, Build build)
        {
            foreach (var c in go.GetComponents<Component>()) Fill(c, build, 0);
        }

        static bool Serialized(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
               && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
               && !f.IsDefined(typeof(HideInInspector)) && !f.IsDefined(typeof(SerializeReference));

        static bool IsNull(object v) => v == null || (v is Object o && !o);

        static void Fill(Object target, Build build, int depth)
        {
            // a component the game's prefabs always build the same way: its object's other components, and its tree's entries
            var part = target is Component pc ? Scenes.Parts.Where(p => Is(pc.GetType(), p.component)).SelectMany(p => p.entries).ToList() : null;
            if (part == null || part.Count == 0) { FillFields(target, build, depth); return; }
            var rules = part.Where(IsReference).Select(Rule.Parse).ToList();
            int at = build.rules.Count;
            build.rules.AddRange(rules);   // after the scene's own entries, which win
            try
            {
                var go = ((Component)target).gameObject;
                var added = part.Where(e => !IsReference(e)).Select(Type).Where(t => t != null && go.GetComponent(t) == null).Select(go.AddComponent).ToList();
                FillFields(target, build, depth);
                foreach (var c in added) Fill(c, build, depth);
            }
            finally { build.rules.RemoveRange(at, rules.Count); }
        }

        static void FillFields(Object target, Build build, int depth)
        {
            if (target is UIDocument doc)
            {
                if (doc.panelSettings == null) doc.panelSettings = BlankPanelSettings;
                return;
            }
            if (target.GetType().Assembly != game)
            {
                // the engine's and plug-ins' components hold their own defaults, but for what an entry names
                foreach (var r in build.rules.Where(r => r.Holds(target.GetType(), r.field)))
                {
                    var p = target.GetType().GetProperty(r.field, BindingFlags.Instance | BindingFlags.Public);
                    var want = r.type == null ? null : Type(r.type);
                    if (p != null && p.CanWrite)
                        p.SetValue(target, r.length >= 0 ? MakeList(p.PropertyType, want, r.length, r.field, target, build, depth) : MakeOne(p.PropertyType, want ?? p.PropertyType, r.field, target, build, depth));
                }
                return;
            }
            for (var t = target.GetType(); t != null && t.Assembly == game; t = t.BaseType)
                foreach (var f in t.GetFields(Declared))
                {
                    if (!Serialized(f)) continue;
                    var rule = build.rules.FirstOrDefault(r => r.Holds(target.GetType(), f.Name));
                    var value = f.GetValue(target);
                    if (Log) Console.Error.WriteLine($"[assets] {new string(' ', depth * 2)}{target.GetType().Name}.{f.Name} : {f.FieldType.Name} = {(IsNull(value) ? "null" : value is Array a ? "[" + a.Length + "]" : value is Object ? "set" : "value")}{(rule != null ? " (entry)" : "")}");
                    if (rule != null)
                    {
                        if (rule.type == "None") { f.SetValue(target, null); continue; }
                        if (rule.type == "this" && target is Component self)
                        {
                            var own = self.GetComponent(f.FieldType);
                            if (own == null) { own = self.gameObject.AddComponent(f.FieldType); Fill(own, build, depth); }
                            f.SetValue(target, own);
                            continue;
                        }
                        var want = rule.type == null ? null : rule.type == "GameObject" ? typeof(GameObject) : Type(rule.type);
                        if (rule.type != null && want == null) { Console.Error.WriteLine($"[player] {t.Name}.{f.Name}: no type {rule.type} in this build"); continue; }
                        var made = rule.length >= 0 ? MakeList(f.FieldType, want, rule.length, f.Name, target, build, depth, rule)
                                                    : MakeOne(f.FieldType, want ?? f.FieldType, f.Name, target, build, depth, rule);
                        f.SetValue(target, made);
                        var holder = made is Component mc ? mc.gameObject : made as GameObject;
                        if (holder != null && rule.tag != null) holder.tag = rule.tag;
                        if (holder != null && rule.plate != null && target is Component oc)
                        {
                            var p = new GameObject(f.Name + "Plate");
                            p.transform.SetParent(oc.transform, false);
                            foreach (var pt in rule.plate.Split('+').Select(Type).Where(x => x != null)) Fill(p.AddComponent(pt), build, depth + 1);
                            holder.transform.SetParent(p.transform, false);
                        }
                    }
                    else if (ElementType(f.FieldType) is Type et)
                    { if (value == null && Serializable(et)) f.SetValue(target, MakeList(f.FieldType, null, 0, f.Name, target, build, depth)); }
                    else if (typeof(Object).IsAssignableFrom(f.FieldType) && IsNull(value) && !UGui(f.FieldType))
                    {
                        var made = MakeOne(f.FieldType, f.FieldType, f.Name, target, build, depth);
                        if (made != null) f.SetValue(target, made);
                    }
                }
        }

        /// <summary>A uGUI part (canvas, rect, image, button, UGUI text, input field, scroll rect, ...): the views are UI
        /// Toolkit documents, and their assets hold no uGUI canvas, so these stay empty unless an entry names them.</summary>
        static bool UGui(Type t)
            => t.Namespace == "UnityEngine.UI" || t.Namespace == "UnityEngine.EventSystems" || (t.Namespace == "TMPro" && t != typeof(TMPro.TextMeshPro))
               || t == typeof(RectTransform) || t == typeof(Canvas) || t == typeof(CanvasGroup) || t == typeof(CanvasRenderer);

        static Type ElementType(Type t)
            => t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
             : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Serializable(Type t)
            => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
               || (!t.IsGenericType && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && ElementType(t) == null);

        static object MakeList(Type fieldType, Type want, int length, string name, Object owner, Build build, int depth, Rule rule = null)
        {
            var et = ElementType(fieldType);
            var items = Enumerable.Range(0, length).Select(i => typeof(Object).IsAssignableFrom(et) ? MakeOne(et, want ?? et, name + i, owner, build, depth, rule) : Default(et)).ToList();
            if (rule?.step is Vector3 step)
                for (int i = 0; i < length; i++)
                {
                    var tr = (items[i] as Component)?.transform ?? (items[i] as GameObject)?.transform;
                    if (tr == null) continue;
                    // each in its own slot in the row, as the asset holds them (the code moves an element about its slot)
                    var slot = new GameObject(name + "Slot" + i).transform;
                    slot.SetParent(tr.parent, false);
                    slot.localPosition = rule.origin + step * i;
                    tr.SetParent(slot, false);
                }
            if (fieldType.IsArray)
            {
                var a = Array.CreateInstance(et, length);
                for (int i = 0; i < length; i++) a.SetValue(items[i], i);
                return a;
            }
            var list = (IList)Activator.CreateInstance(fieldType);
            foreach (var x in items) list.Add(x);
            return list;
        }

        static object Default(Type t) => t == typeof(string) ? "" : t.IsValueType || t.GetConstructor(System.Type.EmptyTypes) != null ? Activator.CreateInstance(t) : null;

        /// <summary>The value the asset holds for a field of type fieldType: a want (fieldType or the type an entry names).</summary>
        static object MakeOne(Type fieldType, Type want, string name, Object owner, Build build, int depth, Rule rule = null)
        {
            var at = owner as Component;
            if (want == typeof(UIDocument) && at != null)
            {
                var doc = at.GetComponent<UIDocument>() ?? at.GetComponentInParent<UIDocument>(true) ?? at.gameObject.AddComponent<UIDocument>();
                Fill(doc, build, depth);
                return doc;
            }
            if (want == typeof(PanelSettings)) return BlankPanelSettings;
            if (typeof(ScriptableObject).IsAssignableFrom(want))
            {
                if (want.IsAbstract) return null;
                var so = ScriptableObject.CreateInstance(want);
                so.name = name;
                if (depth < Depth) Fill(so, build, depth + 1);
                return so;
            }
            if (want == typeof(GameObject) || typeof(Component).IsAssignableFrom(want))
            {
                // an array's elements, and an object the asset places, are objects of their own (a type keeping a static of itself, as
                // CardPrefab.Selected or Camera.main, is no singleton there)
                if (want != typeof(GameObject) && (rule == null || (rule.length < 0 && rule.step == null)) && (filling.LastOrDefault(want.IsInstanceOfType) ?? Existing(want, build)) is Component found) return As(fieldType, found);
                if (depth >= Depth || want.IsAbstract || want.IsInterface) return null;
                // a GameObject field named as a prefab holds a prefab asset (that the code clones); other fields, the asset's own parts
                bool prefab = (fieldType == typeof(GameObject) || fieldType == typeof(Transform)) && name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
                // as the game names them, such a prefab holds the component named as the field (rewardPrefab: a RewardPrefab)
                if (prefab && want == fieldType && game.GetType(char.ToUpperInvariant(name[0]) + name.Substring(1)) is Type named && typeof(MonoBehaviour).IsAssignableFrom(named)) want = named;
                var child = new GameObject(name);
                child.SetActive(false);
                if (!prefab && at != null) child.transform.SetParent(at.transform, false);
                var c = want == typeof(GameObject) ? null : want == typeof(Transform) ? child.transform : child.AddComponent(want);
                if (c is Renderer rd && rd.sharedMaterials.Length == 0) rd.sharedMaterial = (Material)Placeholder(typeof(Material), name);
                if (c != null) { filling.Add(at); Fill(c, build, depth + 1); filling.RemoveAt(filling.Count - 1); }
                foreach (var x in rule?.extra ?? new string[0])
                    if (Type(x) is Type xt && child.GetComponent(xt) == null) Fill(child.AddComponent(xt), build, depth + 1);
                if (rule?.step is Vector3 at1 && rule.length < 0) child.transform.localPosition = at1;
                if (prefab) EngineLoop.AsPrefab(child, true); else child.SetActive(rule == null || !rule.inactive);
                return c == null ? child : As(fieldType, c);
            }
            return Placeholder(want, name);
        }

        static object As(Type fieldType, Component c) => fieldType == typeof(GameObject) ? c.gameObject : fieldType == typeof(Transform) ? c.transform : c;

        /// <summary>A singleton that exists already, or a root of the scene being built, of that type.</summary>
        static Component Existing(Type want, Build build)
        {
            var root = build.roots.FirstOrDefault(r => r && want.IsInstanceOfType(r));
            if (root != null) return root;
            bool singleton = want.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Any(f => want.IsAssignableFrom(f.FieldType))
                          || want.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Any(p => want.IsAssignableFrom(p.PropertyType));
            return singleton ? EngineLoop.AllObjects(true).OfType<Component>().FirstOrDefault(c => want.IsInstanceOfType(c)) : null;
        }

        static T Blank<T>(string name) where T : ScriptableObject { var a = ScriptableObject.CreateInstance<T>(); a.name = name; return a; }

        /// <summary>Missing art: a blank sprite, texture, clip, material, ...; null for what has no blank form.</summary>
        static Object Placeholder(Type want, string name)
        {
            Object o;
            if (want == typeof(Sprite)) o = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            else if (want == typeof(Texture) || want == typeof(Texture2D)) o = new Texture2D(4, 4);
            else if (want == typeof(RenderTexture)) o = new RenderTexture(4, 4, 0);
            else if (want == typeof(AudioClip)) o = AudioClip.Create(name, 44100, 1, 44100, false);   // a second of silence
            else if (want == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (want == typeof(Shader)) o = Shader.Find(name);
            else if (!want.IsAbstract && want.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) != null)
                o = (Object)Activator.CreateInstance(want, true);
            else return null;
            o.name = name;
            return o;
        }
    }
}
