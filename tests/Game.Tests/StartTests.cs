extern alias PlayerStub;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>The start job: the program's own start (the Player's Start and frames) against the server's stand-in.</summary>
    public class StartTests
    {
        // Runs frames until the element shows, within the time limit.
        static VisualElement Await(Func<VisualElement> find, DateTime limit, string what)
        {
            VisualElement e;
            while ((e = find()) == null && DateTime.UtcNow < limit) Driver.Frame();
            Assert.True(e != null, what + " did not show in time");
            return e;
        }

        [Fact]
        public void AGuestSignsInAndReachesHome()
        {
            TestServer.Start();
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(log));
            // a fresh client data folder: no stored tokens; the other tests' folder is put back at the end
            var oldData = Application.persistentDataPath;
            try
            {
                Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "start-test-" + Guid.NewGuid().ToString("N"));
                var limit = DateTime.UtcNow.AddSeconds(90);

                Driver.Start();
                UIInput.Click(Await(() => Driver.Find("PLAY AS GUEST"), limit, "the login screen"));
                UIInput.Click(Await(() => Driver.Find("I agree"), limit, "the terms of use"));
                var name = Await(() => UIBootstrapName(), limit, "the top bar with the player's name");

                Assert.Equal("Home", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Assert.Equal("Guest4201", ((Label)name).text);
                Assert.Contains("[server] auth.register", log.ToString());
                Assert.Contains("[server] general.initPlayer", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
                Application.persistentDataPath = oldData;
            }
        }

        // The player's name in the top bar of Home (mounted by UIBootstrap as TopBarManager).
        static VisualElement UIBootstrapName()
        {
            var bar = UR.Bootstrap.UIBootstrap.Mounted("TopBarManager")?.GetComponent<UIDocument>();
            return bar == null ? null : bar.rootVisualElement.Query<Label>(className: "nm").ToList().FirstOrDefault(l => !string.IsNullOrEmpty(l.text));
        }
    }
}
