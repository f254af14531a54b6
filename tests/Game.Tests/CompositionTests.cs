/*
 * Tests of the UiCompositions registry. One test registers probe factories and checks how Create
 * picks one by platform and how it fails for an unregistered interface. The other runs the
 * start-up hooks and scans the source tree's 00N_ folders for every type passed to
 * UiCompositions.Create. It resolves each name to an interface in the game assembly and checks
 * that a desktop Create finds a registration for every one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using NewUI;
using UnityEngine;
using UR.Game.Screens;
using Xunit;

namespace Game.Tests
{
    /// <summary>Each screen gets its composition from UiCompositions (006), registered by 003 at start.</summary>
    public class CompositionTests
    {
        /// <summary>
        /// Kind records which factory built the probe.
        /// </summary>
        public interface IProbeComposition { string Kind { get; } }
        sealed class Probe : IProbeComposition { public string Kind { get; set; } }
        /// <summary>
        /// Never registered, so Create must throw for it.
        /// </summary>
        public interface IUnregisteredComposition { }

        [Fact]
        public void CreateTakesTheExactPlatformThenTheDefaultsAndRefusesAMissingOne()
        {
            UiCompositions.Register<string, IProbeComposition>(UiPlatform.Phone, host => new Probe { Kind = "phone:" + host });
            UiCompositions.Register<IProbeComposition>(UiPlatform.Default, () => new Probe { Kind = "default" });
            UiCompositions.RegisterDefault(UiPlatform.Default);

            Assert.Equal("phone:h", UiCompositions.Create<string, IProbeComposition>(UiPlatform.Phone, "h").Kind);
            // Tablet has no registration of its own and gets the Default factory, which ignores
            // the host.
            Assert.Equal("default", UiCompositions.Create<string, IProbeComposition>(UiPlatform.Tablet, "h").Kind);
            var e = Assert.Throws<InvalidOperationException>(() => UiCompositions.Create<IUnregisteredComposition>(UiPlatform.Desktop));
            // The exception message names the missing interface.
            Assert.Contains(nameof(IUnregisteredComposition), e.Message);
        }

        /// <summary>The program's own start-up hooks register a composition for every one a view asks for on the desktop.</summary>
        [Fact]
        public void EveryCompositionAViewCreatesIsFoundOnTheDesktop()
        {
            var game = typeof(UiCompositions).Assembly;
            TestServer.RunHooksBeforeScene();

            // A desktop display must map to the Desktop platform that the check below uses.
            Assert.Equal(UiPlatform.Desktop, UiPlatforms.Of(DisplayProfile.Kind.Desktop));
            // Five folders up from the build output is the root that holds the 00N_ folders.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            // Only paths starting with 00, a digit and an underscore are read. The regex skips an
            // optional first type argument (the host type) and captures the composition type, and
            // any namespace is cut from the name.
            var asked = Directory.GetFiles(root, "*.cs", SearchOption.AllDirectories)
                .Where(f => Regex.IsMatch(Path.GetRelativePath(root, f), @"^00\d_"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"UiCompositions\.Create<\s*(?:[\w.]+\s*,\s*)?([\w.]+)\s*>").Select(m => m.Groups[1].Value))
                .Select(n => n.Split('.').Last()).Distinct().ToList();
            // Names with no interface of that name in the game assembly are left out.
            var compositions = asked.Select(n => game.GetTypes().FirstOrDefault(t => t.IsInterface && t.Name == n)).Where(t => t != null).ToList();
            // A floor on the count, so that a scan that found nothing cannot pass.
            Assert.True(compositions.Count > 40);

            var missing = compositions.Where(t => !Registered(t)).Select(t => t.FullName).ToList();
            Assert.Empty(missing);
        }

        /// <summary>
        /// Calls the Create overload with two type arguments, closed over object and the
        /// composition, for Desktop with a null host. Only an InvalidOperationException whose
        /// message starts with "Composition not registered" counts as missing. Any other exception
        /// thrown by the factory still means a registration was found.
        /// </summary>
        static bool Registered(Type composition)
        {
            var create = typeof(UiCompositions).GetMethods().Single(m => m.Name == "Create" && m.GetGenericArguments().Length == 2)
                .MakeGenericMethod(typeof(object), composition);
            try { create.Invoke(null, new object[] { UiPlatform.Desktop, null }); }
            catch (TargetInvocationException e) when (e.InnerException is InvalidOperationException && e.InnerException.Message.StartsWith("Composition not registered")) { return false; }
            catch (TargetInvocationException) { }
            return true;
        }
    }
}
