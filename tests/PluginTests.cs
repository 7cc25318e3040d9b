using System;
using System.IO;
using BepInEx;
using CysaLia.ClassicSnap.Example;
using ExtraSnapsMadeEasy;
using ExtraSnapsMadeEasy.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CysaLia.ClassicSnap.Tests
{
    /// <summary>
    /// The plug-in's jobs, run as the example host joins it. Each test starts as a new process
    /// would: no patches, no config files, ESP not loaded and in Auto.
    /// </summary>
    public class PluginTests
    {
        private static readonly string configFile = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
        private readonly StringWriter output = new StringWriter();

        public PluginTests()
        {
            if (Directory.Exists(Paths.ConfigPath))
            {
                Directory.Delete(Paths.ConfigPath, true);
            }
            Restart();
            Console.SetOut(output);
        }

        // what a new process has: no patches, and ESP not loaded yet, in Auto
        private static void Restart()
        {
            new Harmony("tests").UnpatchAll();
            ExtraSnapsPlugin.Instance = null;
            SnapModeManager.CurrentSnapMode = SnapModeManager.SnapMode.Auto;
        }

        // what the example prints for one frame with the key held
        private string Frame(Player player, KeyCode key)
        {
            output.GetStringBuilder().Clear();
            Program.Frame(player, key);
            return output.ToString();
        }

        [Fact]
        public void LoadsBehindEspInClassic()
        {
            Program.Start();
            Assert.Contains("[Info   :Classic Snap] ready, Classic at start", output.ToString());
            Assert.Contains("Classic = true", File.ReadAllText(configFile));
        }

        [Fact]
        public void WithoutEspWarnsAndPatchesNothing()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Assert.Matches(@"\[Warning:Classic Snap\] .*internals not found .*Classic Snap is off", output.ToString());
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        }

        [Fact]
        public void ToggleKeyCyclesClassicAutoManual()
        {
            Player player = Program.Start();
            Frame(player, KeyCode.E);
            Assert.Matches("HUD TopLeft: Snap Mode: Auto\nESP Auto, .*picked -1", Frame(player, KeyCode.T));
            Assert.Contains("HUD TopLeft: Snap Mode: Manual\nESP Manual,", Frame(player, KeyCode.T));
            Frame(player, KeyCode.E);
            Assert.Matches("HUD TopLeft: Snap Mode: Classic\nESP Auto, .*picked -1", Frame(player, KeyCode.T));

            // a player who isn't building leaves the key to ESP, which ignores it too
            player.m_placementGhost = null;
            Assert.DoesNotContain("Snap Mode", Frame(player, KeyCode.T));
        }
    }
}
