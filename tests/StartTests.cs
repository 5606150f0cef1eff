/*
 * Checks what the plug-in does when it loads: the settings file it writes, the Storage button
 * column on the inventory screen, an edited settings file read by a fresh host, and quick stack's
 * reach. Most steps drive the shared host through Run and assert on its printed text. One test
 * starts a second host process so that the plug-in loads again over a settings file written
 * beforehand.
 */
using System.Diagnostics;
using System.IO;
using Example;
using Xunit;

namespace Tests
{
    public class StartTests : WorldTest
    {
        public StartTests(World world) : base(world)
        {
        }

        [Fact]
        public void LoadsWritesItsSettingsAndPatchesTheScreen()
        {
            // World points the config path at a per-process temp folder, so this is the file the
            // shared host's plug-in wrote when it loaded.
            string cfg = File.ReadAllText(World.ConfigFile);
            Assert.Contains("ChestRange = 50", cfg);
            Assert.Contains("MaxChests = 60", cfg);
            Assert.Contains("Storage = F + LeftShift", cfg);
            Assert.Contains("Order = Type", cfg);
            Assert.Contains("ButtonsOffset = 8, 0", cfg);
            // The button column comes from the patch on the inventory screen's Update.
            Assert.Contains("[Storage]", Run("key Tab", "screen"));
        }

        [Fact]
        public void NextLoadReadsEditedSettingsAndClampsTheRange()
        {
            // The shared host has already read its settings, so the edited file needs a separate
            // process working in this new folder.
            var dir = Directory.CreateTempSubdirectory("hoardkeeper-start").FullName;
            var cfg = Path.Combine(dir, "BepInEx", "config", "dalvolin.Hoardkeeper.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // ChestRange 80 is expected back as 50 in the file, and the chest at x 60 stays out of
            // reach, so quick stack finds nothing.
            File.WriteAllText(cfg, "[General]\nChestRange = 80\n\n[Sort]\nOrder = NameAZ\n");
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\"")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var host = Process.Start(start);
            host.StandardInput.Write("item wood Wood Material\nbag wood 10 at 0 1\nchest at 60 0 0\nput wood 1\n" +
                                     "key Shift+Q\nkey Tab\nkey T\n");
            // Closing input ends the command script so that the child can finish and ReadToEnd can
            // return.
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Assert.Contains("[message] Nothing to stack nearby", output);
            Assert.Contains("[message] Inventory sorted by name A-Z", output);
            Assert.Contains("ChestRange = 50", File.ReadAllText(cfg));
        }

        [Fact]
        public void QuickStackFillsTheNearChestOnly()
        {
            string output = Run("item wood Wood Material", "bag wood 20 at 2 1",
                                "chest at 10 0 0", "put wood 5", "chest at 70 0 0", "put wood 5",
                                "key Shift+Q", "show");
            // Only the chest at x 10 lies within the 50 m range, so it takes all 20: 5 + 20 = 25,
            // while the chest at x 70 keeps its 5.
            Assert.Contains("[message] Stacked 20 items into 1 chest", output);
            Assert.Contains("Chest 1 Chest at (10.00, 0.00, 0.00), lid shut:\n  Wood 25 |", output);
            Assert.Contains("Chest 2 Chest at (70.00, 0.00, 0.00), lid shut:\n  Wood 5 |", output);
            Assert.DoesNotContain("Wood 20", output.Substring(output.IndexOf("Bag:")));
        }
    }
}
