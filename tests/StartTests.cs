/*
 * Checks the plugin's start-up behaviour in the shared game fixture: its start-up log lines, the
 * default settings file it writes, settings read back from an edited file, a self-test run only
 * when a flag file exists, and a skipped font call from another plugin. The "game" collection
 * keeps these tests from running in parallel over the shared static log.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace HuevitoRey.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        [Fact]
        public void PluginStartLogsAndWritesItsSettings()
        {
            // StartsWith is used because this log line carries more text after the matched prefix.
            Assert.Contains(ManualLogSource.Lines, l => l.StartsWith("[Info   :Huevito Rey] Huevito Rey cargado: la yema manda"));
            Assert.Contains("[Info   :Huevito Rey] Huevito Rey listo. F8 para elegir las reglas antes de jugar.", ManualLogSource.Lines);
            var config = File.ReadAllText(Path.Combine("BepInEx", "config", "com.fennotro.rounds.huevito-rey.cfg"));
            foreach (var line in new[] { "OpenKey = F8", "DefaultMaxModifiers = 4", "DefaultIntensity = 1", "DefaultVoteMode = false", "DefaultSeed = 2600", "AutoSpawnCompatibleAnchors = true", "SelfTest = false", "## Intensidad por defecto: 1, 2 o 3." })
                Assert.Contains(line, config);
        }

        [Fact]
        public void SettingsWrittenInTheFileAreUsed()
        {
            // The new folder's file rebinds the key to F9; pressing F9 must still open the
            // selector, whose message keeps F8 in its wording.
            var output = Game.RunExample(Game.NewFolder("[Menu]\nOpenKey = F9\nDefaultIntensity = 3\n"), "F9");
            Assert.Contains("Selector F8 abierto.", output);
            Assert.Contains("Intensidad: 3", output);
        }

        [Fact]
        public void TheFlagFileRunsTheSelfTestWhichLeavesNoRulesBehind()
        {
            var folder = Game.NewFolder();
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "huevito-self-test.flag"), string.Empty);
            var output = Game.RunExample(folder);
            Assert.Contains("[Info   :Huevito Rey] SELFTEST PASS: diez modificadores ejecutados y restaurados en la copia aislada.", output);
            Assert.Contains("| Elige las modificaciones con F8 antes de seguir. |", output);
            // A fresh folder without the flag must print no SELFTEST output at all.
            Assert.DoesNotContain("SELFTEST", Game.RunExample(Game.NewFolder()));
        }

        [Fact]
        public void TheOtherPluginsSetFontIsSkipped()
        {
            var effect = new UnityEngine.GameObject("Cyber card").AddComponent<CardsPlusPlugin.Cards.Cyberpunk.CyberCardEffect>();
            effect.SetFont();
            // The font must stay "default", showing the call was skipped, and a compatibility line
            // must be logged.
            Assert.Equal("default", effect.font);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("] Compatibilidad: se evita el SetFont incompatible de CardsPlus Cyberpunk;"));
        }
    }
}
