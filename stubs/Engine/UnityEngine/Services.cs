// Stand-in for smaller engine services: JsonUtility (real, over System.Text.Json), displays,
// the profiler's memory counters, and extra Screen/SystemInfo members.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    /// <summary>Public fields (and properties) of plain classes, as the engine's serializer reads them; unknown names are ignored.</summary>
    public static partial class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        static readonly JsonSerializerOptions pretty = new JsonSerializerOptions(options) { WriteIndented = true };
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, options);
        public static object FromJson(string json, Type type) => string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize(json, type, options);
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : options);
    }

    public partial struct DisplayInfo
    {
        public int width, height;
        public string name;
    }

    /// <summary>One display, the size of the Screen.</summary>
    public partial class Display
    {
        public static Display[] displays { get; } = { new Display() };
        public static Display main => displays[0];
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
        public bool active => true;
        /// <summary>
        /// Does nothing here, where Unity's Activate switches on a secondary display; active is
        /// fixed at true.
        /// </summary>
        public void Activate() { }
    }

    public static partial class Screen
    {
        public static Vector2Int mainWindowPosition { get; private set; }
        public static void GetDisplayLayout(System.Collections.Generic.List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(new DisplayInfo { width = width, height = height, name = "Display 1" });
        }
        /// <summary>
        /// Only records the position and returns an operation already complete, while Unity moves
        /// the window and finishes later.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(in DisplayInfo display, Vector2Int position)
        {
            mainWindowPosition = position;
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static bool enabled { get; set; }
        /// <summary>
        /// Reports the managed heap, unlike Unity, whose profiler counts native allocations.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
    }
}
