/*
 * Tests Settings, GiftBridge, EggImpulse, EventSocket and AuditLog directly, without Plugin.
 * Settings come from literal config lines, and gifts come from raw JSON frames given to
 * GiftBridge.Receive. EggImpulse runs against the Level scene's egg and main camera, whose changes
 * each test makes in place. EventSocket talks to a real EventServer on a free local URL. Results
 * are read from returned strings, audit lines and velocities.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Cinemachine;
using TikFinity;
using UnityEngine;

namespace ValvoDex.EggingOn.Tests
{
    /// <summary>The rules and error paths the jobs rest on, grouped by part.</summary>
    public sealed class RuleTests : Level
    {
        /// <summary>
        /// Any report fails the test, so callers also prove their lines are all valid. Load() with
        /// no lines gives the defaults.
        /// </summary>
        private static Settings Load(params string[] lines)
        {
            List<string> reports = new List<string>();
            Settings settings = Settings.Load(lines, reports.Add);
            Assert.Empty(reports);
            return settings;
        }

        [Fact]
        public void SettingsReadEveryKey()
        {
            // Keys match regardless of case ("enabled", "URL"). Section headers, "#" comments and
            // blank lines are skipped without a report.
            Settings settings = Load("[General]", "# comment", "", "enabled = false", "URL = ws://127.0.0.1:9/x", "GiftName = Lion",
                "Strength = 0.25", "EggPath = Root/Egg", "TestKey = A", "PanicKey = B", "LogLevel = Debug");
            Assert.False(settings.Enabled);
            Assert.Equal(new Uri("ws://127.0.0.1:9/x"), settings.Url);
            // Comparing boxed arrays checks six fields in one assertion; 0.25f stays a float, so
            // Equals matches.
            Assert.Equal(new object[] { "Lion", 0.25f, "Root/Egg", "A", "B", "Debug" },
                new object[] { settings.GiftName, settings.Strength, settings.EggPath, settings.TestKey, settings.PanicKey, settings.LogLevel });
        }

        [Fact]
        public void SettingsReportBadLinesAndKeepDefaults()
        {
            List<string> reports = new List<string>();
            Settings settings = Settings.Load(new[] { "Enabled", "Enabled = maybe", "Url = no url", "Strength = 0,5", "Colour = red" }, reports.Add);
            Assert.Equal(new[] { "Config line 1: no '=', ignored.", "Config line 2: invalid Enabled 'maybe', default kept.",
                "Config line 3: invalid Url 'no url', default kept.", "Config line 4: invalid Strength '0,5', default kept.",
                "Config line 5: unknown key Colour, ignored." }, reports);
            Assert.True(settings.Enabled);
            Assert.Equal(new Uri("ws://localhost:21213/"), settings.Url);
            Assert.Equal(0.5f, settings.Strength);
        }

        [Fact]
        public void GiftBridgeQueuesOnlyTheConfiguredGiftOnceItsStreakEnds()
        {
            List<string> audit = new List<string>();
            GiftBridge bridge = new GiftBridge(Load(), audit.Add);
            // Traced: Lion is dropped by name, and the open streak is dropped. The like event
            // leaves no audit line at all, and the truncated JSON is reported as malformed. The
            // giftType 2 frame is queued although repeatEnd is false, with x1 and "unknown viewer"
            // where its count and user are absent. ROSE matches Rose regardless of case.
            bridge.Receive(Gift("Lion"));
            bridge.Receive(Gift("Rose", "false"));
            bridge.Receive("{\"event\":\"like\",\"data\":{\"giftName\":\"Rose\"}}");
            bridge.Receive("{\"event\":");
            bridge.Receive("{\"event\":\"gift\",\"data\":{\"giftName\":\"Rose\",\"giftType\":2,\"repeatEnd\":false}}");
            bridge.Receive(Gift("ROSE"));
            Assert.Equal(new[] { "gift Lion x2 from amy ignored (gift name).", "gift Rose x2 from amy ignored (streak still open).",
                "Ignored malformed JSON frame.", "gift Rose x1 from unknown viewer queued.", "gift ROSE x2 from amy queued." }, audit);
            int drained = 0;
            // Two gifts were queued, so the third DrainOne finds the queue empty and runs nothing.
            for (int step = 0; step < 3; step++) bridge.DrainOne((strength, path) => { drained++; return "done"; });
            Assert.Equal(2, drained);
        }

        [Fact]
        public async Task GiftBridgeCancelsAFrameParsedAcrossAClear()
        {
            ConcurrentQueue<string> audit = new ConcurrentQueue<string>();
            GiftBridge bridge = new GiftBridge(Load(), audit.Enqueue);
            // A long frame takes a while to parse; the clear lands while it does.
            string frame = Gift("Rose").Replace("\"amy\"}", "\"amy\",\"pad\":\"" + new string('p', 900000) + "\"}");
            // The race is not certain to land, so the test tries up to 20 times and stops at the
            // first cancelled line.
            for (int attempt = 0; attempt < 20 && !audit.Any(line => line.EndsWith("cancelled (queue was cleared).")); attempt++)
            {
                bool started = false;
                // The Volatile write and read make the flag visible across threads, so Clear runs
                // only after Receive has begun.
                Task receiving = Task.Run(() => { Volatile.Write(ref started, true); bridge.Receive(frame); });
                SpinWait.SpinUntil(() => Volatile.Read(ref started));
                bridge.Clear();
                await receiving;
            }
            Assert.Contains("gift Rose x2 from amy cancelled (queue was cleared).", audit);
        }

        [Fact]
        public void ImpulsePushesTowardTheCameraRightOnTheGroundAndLessInTheAir()
        {
            // A 90° turn about y maps the camera's right from (1,0,0) to (0,0,-1): the
            // quaternion's axis is (0, 0.707, 0) with w 0.707, and the rotation gives
            // (1,0,0)+(0,0,-1)+(-1,0,0). The push therefore lands on -z, with x at zero.
            MainCamera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Assert.Equal("applied: grounded impulse, 0.5 m/s, /Egg", new EggImpulse().Apply(0.5f, ""));
            Assert.Equal(-0.5f, Egg.velocity.z, 3);
            Assert.Equal(0f, Egg.velocity.x, 3);
            Egg.velocity = Vector3.zero;
            // Raising the egg to y = 3 leaves it airborne, where 0.5 becomes 0.175 m/s, 35% of the
            // grounded push.
            Egg.transform.position = new Vector3(0f, 3f, 0f);
            Assert.Equal("applied: airborne impulse, 0.175 m/s, /Egg", new EggImpulse().Apply(0.5f, ""));
            Assert.Equal(-0.175f, Egg.velocity.z, 3);
        }

        [Fact]
        public void ImpulseSkipsInvalidStrengthSpeedLimitFrozenAxisAndObstacles()
        {
            EggImpulse impulse = new EggImpulse();
            // A strength of 1.5 is refused before the egg is touched.
            Assert.Equal("skipped: invalid strength", impulse.Apply(1.5f, ""));
            // An egg already moving at 3 m/s gets no further push.
            Egg.velocity = new Vector3(0f, 0f, 3f);
            Assert.Equal("skipped: egg already at speed limit", impulse.Apply(0.5f, ""));
            Egg.velocity = Vector3.zero;
            // With the default camera the push runs along +x, so freezing X blocks it.
            Egg.constraints = RigidbodyConstraints.FreezePositionX;
            Assert.Equal("skipped: impulse direction constrained", impulse.Apply(0.5f, ""));
            Egg.constraints = RigidbodyConstraints.None;
            // The wall is 0.5 m thick in x. At x = 0.52 its face sits at 0.27 and counts as in the
            // path; moved to 0.49, its face at 0.24 already touches the shell.
            BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.size = new Vector3(0.5f, 4f, 4f);
            wall.transform.position = new Vector3(0.52f, 1f, 0f);
            Assert.Equal("skipped: obstacle in impulse path", impulse.Apply(0.5f, ""));
            wall.transform.position = new Vector3(0.49f, 1f, 0f);
            Assert.Equal("skipped: shell touching an obstacle", impulse.Apply(0.5f, ""));
            // Comparing ToString output at two decimals shows that none of the five attempts moved
            // the egg.
            Assert.Equal(Vector3.zero.ToString(), Egg.velocity.ToString());
        }

        [Fact]
        public void ImpulseFindsTheEggByPathTagOrCameraTargetAndRefusesToGuess()
        {
            EggImpulse impulse = new EggImpulse();
            // Lookup order as tested: a given path first, then a single "Player" tag, then the
            // Cinemachine camera's Follow target. Two different targets, or a target not named
            // like the egg, are refused rather than guessed. The two applied pushes of 0.5 add up
            // to the final 1.0 m/s.
            Assert.StartsWith("applied: grounded impulse", impulse.Apply(0.5f, "Egg"));
            Assert.Equal("skipped: egg path not found: /Root/Egg; unverified path hints only: /Egg", impulse.Apply(0.5f, "Root/Egg"));
            GameObject other = new GameObject("Other") { tag = "Player" };
            other.AddComponent<Rigidbody>();
            Assert.StartsWith("skipped: multiple Player bodies", impulse.Apply(0.5f, ""));
            other.tag = Egg.gameObject.tag = "Untagged";
            MainCamera.gameObject.AddComponent<CinemachineBrain>();
            CinemachineVirtualCamera virtualCamera = new GameObject("Virtual Camera").AddComponent<CinemachineVirtualCamera>();
            virtualCamera.Follow = Egg.transform;
            Assert.StartsWith("applied: grounded impulse", impulse.Apply(0.5f, ""));
            virtualCamera.LookAt = other.transform;
            Assert.StartsWith("skipped: gameplay camera and player targets are ambiguous", impulse.Apply(0.5f, ""));
            virtualCamera.LookAt = null;
            Egg.gameObject.name = "Ball";
            Assert.StartsWith("skipped: local egg not identified", impulse.Apply(0.5f, ""));
            Assert.Equal(1f, Egg.velocity.x, 3);
        }

        [Fact]
        public void EventSocketDropsBinaryOversizedAndInvalidUtf8FramesAndReconnectsAfterAnErrorOrAClose()
        {
            Uri url = FreeUrl();
            ConcurrentQueue<string> received = new ConcurrentQueue<string>(), audit = new ConcurrentQueue<string>();
            EventServer server = new EventServer(url, _ => { });
            // This waits up to 8 s for the server to hold one client and for the audit to show
            // exactly that many "Connected" lines.
            Func<int, bool> connected = count => SpinWait.SpinUntil(() => server.Clients == 1 && audit.Count(line => line.StartsWith("Connected")) == count, 8000);
            using (EventSocket socket = new EventSocket(url, received.Enqueue, audit.Enqueue, _ => { }))
            {
                socket.Start();
                Assert.True(connected(1));
                // The binary frame, the text one byte over 1 MiB and the invalid UTF-8 are all
                // dropped; only "{}" is delivered. The UTF-8 frame also causes the second
                // connection on .NET.
                server.Send(new byte[] { 0x7b, 0x7d }, WebSocketMessageType.Binary);
                server.Send(new string('x', 1024 * 1024 + 1));
                server.Send("{}");
                // On .NET the WebSocket itself refuses invalid UTF-8 text, an error that ends the
                // connection; under Mono EventSocket's own strict decoding drops the frame.
                server.Send(new byte[] { 0x7b, 0xff, 0x7d }, WebSocketMessageType.Text);
                Assert.True(connected(2));
                // Closing the server from its side ends the connection. A new server at the same
                // URL must then be found again by the socket, giving the third connection.
                server.Dispose();
                server = new EventServer(url, _ => { });
                Assert.True(connected(3));
            }
            server.Dispose();
            Assert.Equal("{}", Assert.Single(received));
            Assert.Contains("Ignored a TikFinity message larger than 1 MiB", audit);
            Assert.Contains(audit, line => line.StartsWith("TikFinity connection error") || line == "Ignored invalid UTF-8 from TikFinity");
        }

        [Fact]
        public void AuditLogKeepsEachEntryOnOneLine()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "audit.log");
            // The line breaks "\n" and "\r" become single spaces, so the entry stays on one line
            // after the " INFO " level tag.
            new AuditLog(path, "Info").Info("first\nsecond\rthird");
            Assert.EndsWith(" INFO first second third", Assert.Single(File.ReadAllLines(path)));
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
