/*
 * Builds a temporary game folder and points the BepInEx paths at it. It copies the config template
 * with its Url line rewritten to a local EventServer, then starts Plugin by adding it to a
 * "BepInEx_Manager" GameObject. Each test drives the plugin by sending it the Unity messages
 * Update, FixedUpdate, OnGUI and OnApplicationFocus. It then checks the outcome through the audit
 * log file, the server's client count and the egg's velocity. Dispose destroys the plugin before
 * the server and deletes the folder last, after the plugin that writes into it has gone.
 */
using BepInEx;
using TikFinity;
using UnityEngine;

namespace ValvoDex.EggingOn.Tests
{
    /// <summary>The jobs, through Plugin as the host joins it, in a temporary game folder.</summary>
    public sealed class PluginJobTests : Level
    {
        /// <summary>
        /// Each test instance gets its own folder; Dispose deletes it recursively.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly EventServer server;
        private Plugin plugin;

        public PluginJobTests()
        {
            // The same URL serves both the server and the config, so the plugin connects to this
            // test's server.
            Uri url = FreeUrl();
            server = new EventServer(url, _ => { });
            // This is set first, so that ConfigPath, used below and by the plugin, resolves inside
            // the temporary folder.
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Directory.CreateDirectory(Paths.ConfigPath);
            // Only lines beginning with "Url" are replaced; every other template line is copied as
            // is. The plugin creates the .cfg from this .example file on start, as the first test
            // checks.
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, "tti-egging-on-impulse.cfg.example"),
                File.ReadAllLines("tti-egging-on-impulse.cfg.example").Select(line => line.StartsWith("Url") ? "Url = " + url : line));
        }

        private string LogPath => Path.Combine(root, "BepInEx", "ValvoDex", "egging-on.log");

        /// <summary>
        /// Settings go after the template's own lines, and the tests rely on them taking effect.
        /// Adding the component is what starts the plugin, so call this once per test.
        /// </summary>
        private void Start(params string[] settings)
        {
            if (settings.Length > 0) File.AppendAllLines(Path.Combine(Paths.ConfigPath, "tti-egging-on-impulse.cfg.example"), settings);
            plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// The log file is re-read whole on each poll for up to 10 s, because lines can arrive
        /// after the call that caused them. If the text never appears, Assert.Contains fails and
        /// shows the whole log.
        /// </summary>
        private string WaitLog(string text)
        {
            string log = "";
            SpinWait.SpinUntil(() => (log = File.Exists(LogPath) ? File.ReadAllText(LogPath) : "").Contains(text), 10000);
            Assert.Contains(text, log);
            return log;
        }

        /// <summary>
        /// One frame is Update followed by FixedUpdate. The tests read Egg.velocity only after a
        /// frame, because queued pushes have not moved the egg before it.
        /// </summary>
        private void Frame()
        {
            plugin.gameObject.SendMessage("Update");
            plugin.gameObject.SendMessage("FixedUpdate");
        }

        /// <summary>
        /// The key reaches the plugin only through Event.current during OnGUI. Dispose resets
        /// Event.current to null so no event leaks into the next test.
        /// </summary>
        private void Key(KeyCode key, EventType type)
        {
            Event.current = new Event { type = type, keyCode = key };
            plugin.gameObject.SendMessage("OnGUI");
        }

        /// <summary>
        /// A full press is KeyDown then KeyUp. TestKeyPushesOncePerPress instead sends bare
        /// KeyDowns to check repeats.
        /// </summary>
        private void Press(KeyCode key) { Key(key, EventType.KeyDown); Key(key, EventType.KeyUp); }

        [Fact]
        public void StartCopiesTheConfigConnectsAndPushesTheEggForTheGift()
        {
            Start();
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "tti-egging-on-impulse.cfg")));
            WaitLog("Ready for Rose. Test F8, panic F9.");
            WaitLog("Connected to TikFinity");
            // Send returns the number of clients reached, so this retries for up to 5 s until the
            // plugin's connection is in place. One Rose gift at the default strength gives 0.5 m/s
            // along x.
            SpinWait.SpinUntil(() => server.Send(Gift("Rose")) == 1, 5000);
            WaitLog("gift Rose x2 from amy queued.");
            Frame();
            Assert.Equal(0.5f, Egg.velocity.x, 3);
            Assert.DoesNotContain("DEBUG", WaitLog("applied: grounded impulse, 0.5 m/s, /Egg"));
        }

        [Fact]
        public void DisabledConfigLogsItsProblemsAndRunsNothing()
        {
            // "Strength = lots" is reported first, then the plugin stops. So F8 and a frame leave
            // the log at exactly those two lines, and no connection is opened.
            Start("Enabled = false", "Strength = lots");
            Press(KeyCode.F8);
            Frame();
            string[] lines = File.ReadAllLines(LogPath);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("invalid Strength 'lots', default kept.", lines[0]);
            Assert.EndsWith("Disabled in config.", lines[1]);
            Assert.Equal(0, server.Clients);
        }

        [Fact]
        public void UnknownKeyNameAbortsTheStart()
        {
            // The startup failure is written to standard error. The writer is restored in finally
            // even if Start throws. No log file exists afterward, so the key check comes before
            // the log is opened.
            TextWriter console = Console.Error;
            StringWriter error = new StringWriter();
            Console.SetError(error);
            try { Start("PanicKey = Escape"); }
            finally { Console.SetError(console); }
            Assert.Contains("Egg Impulse startup failed: ", error.ToString());
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void TestKeyPushesOncePerPress()
        {
            Start();
            // The second KeyDown, without a KeyUp in between, is not a new press. Losing focus
            // lets the third KeyDown count again, so two pushes of 0.5 give the expected 1.0 m/s.
            Key(KeyCode.F8, EventType.KeyDown);
            Key(KeyCode.F8, EventType.KeyDown);
            plugin.gameObject.SendMessage("OnApplicationFocus", false);
            Key(KeyCode.F8, EventType.KeyDown);
            Frame();
            Frame();
            Frame();
            Assert.Equal(1f, Egg.velocity.x, 3);
        }

        [Fact]
        public void PanicKeyClearsThePendingPushes()
        {
            Start();
            Press(KeyCode.F8);
            Press(KeyCode.F8);
            // Both queued F8 pushes are dropped before any frame runs, so the velocity stays at
            // zero.
            Press(KeyCode.F9);
            Frame();
            WaitLog("Panic cleared 2 pending action(s).");
            Assert.Equal(0f, Egg.velocity.x);
        }

        [Fact]
        public void PauseClearsTheQueueAndIgnoresGiftsUntilTheGameRuns()
        {
            Start();
            WaitLog("Connected to TikFinity");
            // The test waits until the server sees the client, so the gift sent below actually
            // reaches the plugin.
            SpinWait.SpinUntil(() => server.Clients == 1, 5000);
            Press(KeyCode.F8);
            // A frame with timeScale 0 cancels the pending test-key push, and gifts arriving while
            // paused are ignored rather than queued. After resuming, one frame leaves the egg
            // still, and only a fresh gift moves it.
            Time.timeScale = 0f;
            Frame();
            server.Send(Gift("Rose"));
            WaitLog("gift Rose x2 from amy ignored (game paused).");
            Time.timeScale = 1f;
            Frame();
            Assert.Equal(0f, Egg.velocity.x);
            WaitLog("Action cancelled: test key.");
            server.Send(Gift("Rose"));
            WaitLog("from amy queued.");
            Frame();
            Assert.Equal(0.5f, Egg.velocity.x, 3);
        }

        [Fact]
        public void DestroyClosesTheConnectionAndClearsPending()
        {
            Start();
            WaitLog("Connected to TikFinity");
            Press(KeyCode.F8);
            // Destroying the component stops the plugin. It logs that one F8 push was cleared,
            // then that the connection closed.
            UnityEngine.Object.Destroy(plugin);
            WaitLog("Stopped. Cleared 1 pending action(s).");
            WaitLog("Disconnected from TikFinity");
        }

        [Fact]
        public void AuditLogWritesDebugLinesAtDebugAndMovesPastOneMiB()
        {
            // The log is pre-filled to 10 bytes under 1 MiB, so the first entries would take it
            // past 1 MiB. The old file is therefore moved whole to egging-on.log.1, as its length
            // of 1048566 shows.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.WriteAllText(LogPath, new string('x', 1024 * 1024 - 10));
            Start("LogLevel = Debug");
            WaitLog("DEBUG Connecting to TikFinity at ws://localhost:");
            Assert.Equal(1024 * 1024 - 10, new FileInfo(LogPath + ".1").Length);
        }

        /// <summary>
        /// The plugin is destroyed before the server so its connection closes first. Event.current
        /// is cleared because it is shared by every test.
        /// </summary>
        public override void Dispose()
        {
            if (plugin != null) UnityEngine.Object.Destroy(plugin);
            server.Dispose();
            base.Dispose();
            Event.current = null;
            Directory.Delete(root, true);
        }
    }
}
