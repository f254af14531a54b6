using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Game.Tests
{
    /// <summary>
    /// A recording double of any seam interface: every call is logged with its arguments, answers are set per
    /// member name (a property by its plain name), callbacks are kept so a test can complete them when it likes.
    /// </summary>
    public class Seam<T> : DispatchProxy where T : class
    {
        public readonly List<(string Name, object[] Args)> Log = new List<(string, object[])>();
        readonly Dictionary<string, Func<object[], object>> answers = new Dictionary<string, Func<object[], object>>();

        public static Seam<T> Make() => (Seam<T>)(object)Create<T, Seam<T>>();
        public T It => (T)(object)this;

        public Seam<T> On(string name, object value) { answers[name] = _ => value; return this; }
        public Seam<T> On(string name, Func<object[], object> answer) { answers[name] = answer; return this; }

        /// <summary>The calls to a member (not the getters), as "Name(arg,arg)" strings.</summary>
        public List<string> Calls(string name = null) => Log.Where(c => !c.Name.StartsWith("get_") && (name == null || c.Name == name))
            .Select(c => c.Name + "(" + string.Join(",", c.Args.Select(Show)) + ")").ToList();
        public int Count(string name) => Log.Count(c => c.Name == name);
        public object[] Last(string name) => Log.Last(c => c.Name == name).Args;
        /// <summary>Runs the first delegate argument of the last call to a member.</summary>
        public void Complete(string name, params object[] args) => ((Delegate)Last(name).First(a => a is Delegate)).DynamicInvoke(args);

        static string Show(object a) => a == null ? "null" : a is Delegate ? "cb" : a is Player p ? "p" + p.ID : a is Club c ? "c" + c.ID
            : a is System.Collections.IEnumerable e && !(a is string) ? "[" + string.Join(",", e.Cast<object>().Select(Show)) + "]" : Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture);

        protected override object Invoke(MethodInfo method, object[] args)
        {
            Log.Add((method.Name, args ?? new object[0]));
            var ps = method.GetParameters();
            for (var i = 0; i < ps.Length; i++)   // an out value left unset comes back as its default
                if (ps[i].ParameterType.IsByRef && args[i] == null && ps[i].ParameterType.GetElementType().IsValueType)
                    args[i] = Activator.CreateInstance(ps[i].ParameterType.GetElementType());
            var key = method.Name.StartsWith("get_") ? method.Name.Substring(4) : method.Name;
            if (answers.TryGetValue(key, out var answer)) return answer(args);
            var type = method.ReturnType;
            return type == typeof(void) || !type.IsValueType ? null : Activator.CreateInstance(type);
        }
    }

    static class Given
    {
        public static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (var i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static Player Player(int id, params object[] kv) { var d = D(kv); d["id"] = (long)id; return new Player(new Data(d)); }
        public static Club Club(int id, int grade) => new Club(new Data(D("id", (long)id, "gradeID", (long)grade)));
    }
}
