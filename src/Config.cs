/*
 * Loads and saves the settings as flat registry values, starting from built-in defaults so a
 * missing key or value still yields a usable object. Save also adds or removes the startup entry
 * to match AutoStart. Both methods swallow every exception, so a failure leaves defaults in place
 * or silently skips writes.
 */
using Microsoft.Win32;

namespace BriveVio
{
    /// <summary>
    /// Per-user settings under HKCU\Software\PrideVan, plus the Windows Run entry for AutoStart.
    /// </summary>
    public class Config
    {
        private const string REGISTRY_KEY = "Software\\PrideVan";
        private const string STARTUP_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string APP_NAME = "BriveVio";

        public string RoomId { get; set; }
        public string AccessCode { get; set; }
        public string RelayUrl { get; set; }
        public bool AutoStart { get; set; }
        public bool PauseSync { get; set; }

        public static Config Load()
        {
            // Defaults come first, so a missing key, a missing value or an exception part way
            // through still leaves every string property non-null.
            var config = new Config
            {
                RoomId = "",
                AccessCode = "",
                RelayUrl = "wss://relay.example",
                AutoStart = false,
                PauseSync = false
            };

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        config.RoomId = (string)key.GetValue("RoomId", "") ?? "";
                        config.AccessCode = (string)key.GetValue("AccessCode", "") ?? "";
                        config.RelayUrl = (string)key.GetValue("RelayUrl", "wss://relay.example") ?? "wss://relay.example";
                        // Flags are stored as DWORD 1 or 0, and any other number reads as false; a
                        // value of another type throws on the cast, which the catch swallows with
                        // the fields read so far kept.
                        config.AutoStart = (int)key.GetValue("AutoStart", 0) == 1;
                        config.PauseSync = (int)key.GetValue("PauseSync", 0) == 1;
                    }
                }
            }
            catch { }

            return config;
        }

        public void Save()
        {
            try
            {
                // CreateSubKey opens the key if present and creates it otherwise, so the first
                // Save works on a fresh profile.
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        key.SetValue("RoomId", RoomId ?? "");
                        key.SetValue("AccessCode", AccessCode ?? "");
                        key.SetValue("RelayUrl", RelayUrl ?? "wss://relay.example");
                        key.SetValue("AutoStart", AutoStart ? 1 : 0, RegistryValueKind.DWord);
                        key.SetValue("PauseSync", PauseSync ? 1 : 0, RegistryValueKind.DWord);
                    }
                }

                using (var key = Registry.CurrentUser.OpenSubKey(STARTUP_KEY, true))
                {
                    if (key != null)
                    {
                        if (AutoStart)
                        {
                            string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                            // The path is quoted so a location containing spaces is read as one
                            // command.
                            key.SetValue(APP_NAME, "\"" + exePath + "\"");
                        }
                        else
                        {
                            // The false argument keeps a missing entry from throwing, so turning
                            // AutoStart off twice is harmless.
                            key.DeleteValue(APP_NAME, false);
                        }
                    }
                }
            }
            catch { }
        }
    }
}
