/*
 * Loads the user's Google account settings from an ini file in the roaming application-data
 * folder. The property defaults stay in place when only defaults are asked for or the file is
 * absent.
 */
using System;
using System.IO;

namespace AldeMexLib
{
    /// <summary>
    /// The user's settings, read from AldeMex/Settings.ini under the roaming application-data
    /// folder: one Key=Value per line (GoogleUser, GooglePasswd, UseSsl). A missing file leaves the
    /// defaults.
    /// </summary>
    public class Settings
    {
        public Settings(bool defaultsOnly)
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AldeMex", "Settings.ini");
            if (defaultsOnly || !File.Exists(file))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                // A line without '=' is skipped. The split is at the first '=', so a value may
                // itself contain '='.
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string value = line.Substring(eq + 1).Trim();
                // Unknown keys are ignored, and a key that appears twice keeps its last value.
                switch (line.Substring(0, eq).Trim())
                {
                    case "GoogleUser":
                        GoogleUser = value;
                        break;
                    case "GooglePasswd":
                        GooglePasswd = value;
                        break;
                    case "UseSsl":
                        // bool.Parse accepts only "true" or "false" in any case. Anything else
                        // throws FormatException out of the constructor.
                        UseSsl = bool.Parse(value);
                        break;
                }
            }
        }

        public string GoogleUser { get; set; }
        public string GooglePasswd { get; set; }
        public bool UseSsl { get; set; } = true;
    }
}
