/*
 * Ties the pieces into the Unity loop. Awake reads the config, builds the log, gift bridge and
 * socket, and starts listening. FixedUpdate executes at most one queued action per physics step.
 * Update mirrors whether timeScale is zero into the bridge's pause state, and OnGUI turns the test
 * and panic keys into queue calls. OnDestroy stops the socket and clears the queue.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.Mono;
using UnityEngine;

namespace ValvoDex.EggingOn
{
    /// <summary>BepInEx entry point with its own GUID and config.</summary>
    [BepInPlugin("valvodex.eggingon.impulse", "TT Interactive Egg Impulse", "1.0.0")]
    [BepInProcess("Egging On.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string ConfigName = "tti-egging-on-impulse.cfg";
        private readonly EggImpulse impulse = new EggImpulse();
        private readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private GiftBridge bridge;
        private EventSocket socket;
        private AuditLog log;
        private KeyCode testKey;
        private KeyCode panicKey;

        private void Awake()
        {
            try
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                string path = Path.Combine(Paths.ConfigPath, ConfigName);
                // A missing config is seeded once from its ".example" copy. If neither file
                // exists, Settings.Load receives no lines.
                if (!File.Exists(path) && File.Exists(path + ".example")) File.Copy(path + ".example", path);
                // Messages from loading the settings are held here until the log exists, then
                // replayed into it.
                List<string> early = new List<string>();
                Settings settings = Settings.Load(File.Exists(path) ? File.ReadAllLines(path) : new string[0], early.Add);
                log = new AuditLog(Path.Combine(Paths.BepInExRootPath, "ValvoDex", "egging-on.log"), settings.LogLevel);
                foreach (string message in early) log.Info(message);
                if (!settings.Enabled) { log.Info("Disabled in config."); return; }
                // Enum.Parse throws on an unknown key name. The catch below then tears down
                // whatever was already built.
                testKey = (KeyCode)Enum.Parse(typeof(KeyCode), settings.TestKey, true);
                panicKey = (KeyCode)Enum.Parse(typeof(KeyCode), settings.PanicKey, true);
                bridge = new GiftBridge(settings, log.Info);
                // The pause state is set before the socket starts, so gifts arriving while the
                // game is paused are refused from the first frame.
                bridge.SetPaused(Time.timeScale <= 0f);
                socket = new EventSocket(settings.Url, bridge.Receive, log.Info, log.Debug);
                log.Info("Ready for " + settings.GiftName + ". Test " + testKey + ", panic " + panicKey + ".");
                socket.Start();
            }
            catch (Exception exception)
            {
                OnDestroy();
                Logger.LogError("Egg Impulse startup failed: " + exception.Message);
            }
        }

        private void FixedUpdate()
        {
            if (bridge != null) bridge.DrainOne(impulse.Apply);
        }

        private void Update()
        {
            if (bridge != null) bridge.SetPaused(Time.timeScale <= 0f);
        }

        private void OnGUI()
        {
            if (bridge == null) return;
            Event current = Event.current;
            if (current == null || current.keyCode != panicKey && current.keyCode != testKey) return;
            if (current.rawType == EventType.KeyUp) held.Remove(current.keyCode);
            // The held set makes each press act once: repeated KeyDown events for a held key are
            // ignored until its KeyUp.
            if (current.rawType != EventType.KeyDown || !held.Add(current.keyCode)) return;
            if (current.keyCode == panicKey) log.Info("Panic cleared " + bridge.Clear() + " pending action(s).");
            else bridge.Test();
        }

        private void OnApplicationFocus(bool focused)
        {
            // A KeyUp can be missed while unfocused, so every key is re-armed here instead of
            // staying stuck as held.
            if (!focused) held.Clear();
        }

        private void OnDestroy()
        {
            if (socket != null) { socket.Dispose(); socket = null; }
            // The queue is cleared even though the socket has stopped, so each dropped action is
            // audited as cancelled.
            if (bridge != null) log.Info("Stopped. Cleared " + bridge.Clear() + " pending action(s).");
            bridge = null;
        }
    }
}
