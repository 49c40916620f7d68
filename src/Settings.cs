using System;
using System.Globalization;

namespace ValvoDex.EggingOn
{
    /// <summary>The plug-in's .cfg, read once at startup; settings do not change after loading.</summary>
    public sealed class Settings
    {
        public bool Enabled { get; private set; } = true;
        public string LogLevel { get; private set; } = "Info";
        public Uri Url { get; private set; } = new Uri("ws://localhost:21213/");
        public string GiftName { get; private set; } = "Rose";
        public float Strength { get; private set; } = 0.5f;
        public string EggPath { get; private set; } = "";
        public string TestKey { get; private set; } = "F8";
        public string PanicKey { get; private set; } = "F9";

        /// <summary>
        /// Reads "Key = Value" lines with case-insensitive keys. Blank lines, "#" comments and
        /// "[Section]" headers are skipped. A bad line is reported with its number and the
        /// default is kept.
        /// </summary>
        public static Settings Load(string[] lines, Action<string> report)
        {
            Settings settings = new Settings();
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index].Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("[")) continue;
                string where = "Config line " + (index + 1).ToString(CultureInfo.InvariantCulture) + ": ";
                int split = line.IndexOf('=');
                string problem = split < 0 ? "no '=', ignored." : settings.Set(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim());
                if (problem != null) report.Invoke(where + problem);
            }
            return settings;
        }

        private string Set(string key, string value)
        {
            bool flag;
            float number;
            Uri url;
            switch (key.ToLowerInvariant())
            {
                case "enabled":
                    if (!bool.TryParse(value, out flag)) break;
                    Enabled = flag; return null;
                case "url":
                    if (!Uri.TryCreate(value, UriKind.Absolute, out url)) break;
                    Url = url; return null;
                case "strength":
                    // Parsed in the invariant culture. EggImpulse.Apply checks the range itself.
                    if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) break;
                    Strength = number; return null;
                case "giftname": GiftName = value; return null;
                case "eggpath": EggPath = value; return null;
                // Key names are parsed by Plugin, which aborts the start on an unknown one.
                case "testkey": TestKey = value; return null;
                case "panickey": PanicKey = value; return null;
                case "loglevel": LogLevel = value; return null;
                default: return "unknown key " + key + ", ignored.";
            }
            return "invalid " + key + " '" + value + "', default kept.";
        }
    }
}
