using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.StandIn;

namespace Game.Tests
{
    /// <summary>The game server's stand-in with its sample data, run in the test process on a free loopback port, and the
    /// frame pump that lets the program's coroutines and requests move on.</summary>
    public static class TestServer
    {
        public static string Url { get; private set; }
        public static string DataDir { get; private set; }
        static WebApplication app;

        [ModuleInitializer]
        internal static void Init()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable(ServerConfig.SERVER_URL_SETTING, Url);
            DataDir = SampleData();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            UnityEngine.Debug.PrintLogs = false;
        }

        /// <summary>The server stand-in's own sample data, stubs/GameServer/data.</summary>
        static string SampleData()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "GameServer", "data"))) return Path.Combine(d.FullName, "stubs", "GameServer", "data");
            throw new DirectoryNotFoundException("stubs/GameServer/data");
        }

        public static void Start()
        {
            if (app != null) return;
            app = GameServer.Program.Build(Url, DataDir);
            app.StartAsync().Wait();
        }

        public static void Stop()
        {
            app?.StopAsync().Wait();
            app = null;
        }

        static bool hooked;

        /// <summary>The program's start-up hooks that run before its first scene, in the engine's order, once.</summary>
        public static void RunHooksBeforeScene()
        {
            if (hooked) return;
            hooked = true;
            var hooks = typeof(API).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(x => x.a != null).ToList();
            foreach (var type in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                         RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                foreach (var (m, _) in hooks.Where(x => x.a.loadType == type)) m.Invoke(null, null);
        }

        /// <summary>Runs frames until the condition holds; false when the time runs out.</summary>
        public static bool Pump(Func<bool> done, double seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                EngineLoop.Frame(1 / 60f);
                Thread.Sleep(2);
            }
            return true;
        }
    }
}
