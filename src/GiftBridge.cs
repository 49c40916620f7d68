/*
 * Turns JSON gift events into a queue of action labels and hands them out one at a time to a
 * callback, with all queue state guarded by gate. Receive and Test add entries, DrainOne removes
 * one per call, and Clear or a pause change swaps out the whole queue. A generation counter rises
 * on every reset, so a frame already being parsed when the queue is cleared is cancelled instead
 * of refilling it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ValvoDex.EggingOn
{
    /// <summary>Thread-safe gift matcher; it never touches Unity objects and owns the visible queue.</summary>
    public sealed class GiftBridge
    {
        private readonly Settings settings;
        private readonly Action<string> audit;
        private readonly object gate = new object();
        private Queue<string> pending = new Queue<string>();
        private bool paused;
        private long generation;

        public GiftBridge(Settings settings, Action<string> audit)
        {
            this.settings = settings; this.audit = audit;
        }

        public void Receive(string frame)
        {
            long receivedGeneration;
            // The snapshot is taken before parsing, so a clear that happens during parsing cancels
            // this frame.
            lock (gate) receivedGeneration = generation;
            XElement root;
            try
            {
                XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 64,
                    MaxStringContentLength = 1024 * 1024
                };
                // The JSON reader maps each object member to an element:
                // {"event":"gift","data":{...}} yields a root with child elements event and data.
                // The quotas cap nesting at 64 and string content at 1 MiB.
                using (XmlDictionaryReader reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(frame ?? ""), quotas))
                    root = XElement.Load(reader);
            }
            catch (Exception exception) when (exception is XmlException || exception is InvalidOperationException || exception is FormatException)
            {
                audit.Invoke("Ignored malformed JSON frame.");
                return;
            }
            if (Field(root, "event") != "gift") return;
            XElement data = root.Element("data");
            // Name and viewer each fall back through alternative field locations. A missing name
            // becomes "unnamed" only in the label and fails the name match.
            string name = Field(data, "giftName") ?? Field(data?.Element("giftDetails"), "giftName");
            string viewer = Field(data?.Element("user"), "nickname") ?? Field(data, "nickname") ?? Field(data, "uniqueId") ?? "unknown viewer";
            long repeated;
            // NumberStyles.None accepts plain digits only. "3" gives x3, while "-2", "+2", "0" or
            // a missing value give x1. The count is only logged; one action is queued per accepted
            // event.
            if (!long.TryParse(Field(data, "repeatCount"), NumberStyles.None, CultureInfo.InvariantCulture, out repeated) || repeated < 1) repeated = 1;
            string source = "gift " + SafeLabel(name ?? "unnamed") + " x" + repeated.ToString(CultureInfo.InvariantCulture) + " from " + SafeLabel(viewer);
            if (!settings.Enabled) { audit.Invoke(source + " ignored (disabled)."); return; }
            if (!string.Equals(name, settings.GiftName, StringComparison.OrdinalIgnoreCase)) { audit.Invoke(source + " ignored (gift name)."); return; }
            string type = Field(data, "giftType");
            // Gifts of type 1 or with no type, and carrying a repeatEnd field, queue only when
            // repeatEnd is "true". This turns a streak into a single action.
            if ((type == null || type == "1") && data.Element("repeatEnd") != null && !string.Equals(Field(data, "repeatEnd"), "true", StringComparison.OrdinalIgnoreCase))
            {
                audit.Invoke(source + " ignored (streak still open)."); return;
            }
            audit.Invoke(source + QueueAction(source, receivedGeneration));
        }

        private string QueueAction(string source, long? started)
        {
            lock (gate)
            {
                if (paused) return " ignored (game paused).";
                // Test passes null, so a clear can never cancel its action.
                if (started.HasValue && started.Value != generation) return " cancelled (queue was cleared).";
                pending.Enqueue(source);
                return " queued.";
            }
        }

        private static string Field(XElement parent, string name)
        {
            XElement node = parent == null ? null : parent.Element(name);
            // Elements with children or with only blank text count as absent.
            if (node == null || node.HasElements) return null;
            string value = node.Value.Trim();
            return value.Length == 0 ? null : value;
        }

        private static string SafeLabel(string value)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char character in value)
            {
                // Labels are cut at 120 characters and control characters become spaces, so each
                // audit entry stays on one line.
                if (builder.Length == 120) break;
                builder.Append(char.IsControl(character) ? ' ' : character);
            }
            return builder.ToString();
        }

        public void Test()
        {
            if (!settings.Enabled) { audit.Invoke("Test key ignored (disabled)."); return; }
            audit.Invoke("Test key" + QueueAction("test key", null));
        }

        public int Clear() { return ResetQueue(null); }
        public void SetPaused(bool paused) { ResetQueue(paused); }

        private int ResetQueue(bool? pauseState)
        {
            Queue<string> removed;
            lock (gate)
            {
                if (pauseState.HasValue)
                {
                    // Re-sending the current pause state does nothing, so per-frame calls leave
                    // the queue alone. Only a real transition, or Clear, empties it.
                    if (paused == pauseState.Value) return 0;
                    paused = pauseState.Value;
                }
                generation++;
                removed = pending;
                pending = new Queue<string>();
            }
            // The cancellations are audited after the lock is released, using the swapped-out
            // queue.
            foreach (string action in removed) audit.Invoke("Action cancelled: " + action + ".");
            return removed.Count;
        }

        public void DrainOne(Func<float, string, string> apply)
        {
            string action;
            lock (gate)
            {
                if (paused || pending.Count == 0) return;
                action = pending.Dequeue();
            }
            string result;
            // apply runs outside the lock and reads Strength and EggPath at execution time. An
            // exception becomes the logged result, so the queue keeps draining afterwards.
            try { result = apply(settings.Strength, settings.EggPath); }
            catch (Exception exception) { result = "failed (" + exception.GetType().Name + "): " + SafeLabel(exception.Message); }
            audit.Invoke("Action for " + action + ": " + result);
        }
    }
}
