/*
 * Checks that Config saves to and loads from the current user's registry key Software\PrideVan
 * unchanged, and what Load gives when one stored value has the wrong type.
 */
using Microsoft.Win32;
using Xunit;

namespace BriveVio.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SaveThenLoadGivesTheSameSettings()
        {
            // An access code with a space and PauseSync true check that strings and flags survive
            // as saved.
            new Config { RoomId = "R-1", AccessCode = "k ey", RelayUrl = "ws://127.0.0.1:1", AutoStart = false, PauseSync = true }.Save();
            Config loaded = Config.Load();
            Assert.Equal(new object[] { "R-1", "k ey", "ws://127.0.0.1:1", false, true },
                new object[] { loaded.RoomId, loaded.AccessCode, loaded.RelayUrl, loaded.AutoStart, loaded.PauseSync });
        }

        [Fact]
        public void AValueOfTheWrongTypeStopsTheReadsThatFollow()
        {
            new Config { RoomId = "R-2", AccessCode = "k", RelayUrl = "ws://127.0.0.1:2", PauseSync = true }.Save();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\PrideVan"))
            {
                // AccessCode becomes a DWORD where a string is expected.
                key.SetValue("AccessCode", 5, RegistryValueKind.DWord);
            }
            Config loaded = Config.Load();
            // RoomId, read before the bad value, survives; AccessCode comes back empty, and
            // RelayUrl and PauseSync lose their saved values.
            Assert.Equal(new object[] { "R-2", "", "wss://relay.example", false },
                new object[] { loaded.RoomId, loaded.AccessCode, loaded.RelayUrl, loaded.PauseSync });
        }
    }
}
