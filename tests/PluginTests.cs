using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using CysaLia.ClassicSnap.Example;
using ExtraSnapsMadeEasy;
using ExtraSnapsMadeEasy.ExtraSnapPoints;
using ExtraSnapsMadeEasy.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CysaLia.ClassicSnap.Tests
{
    /// <summary>
    /// What the plug-in does, run as the example host joins it. Each test starts as a new process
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

        [Fact]
        public void ClassicEndsWhenEspLeavesAuto()
        {
            Player player = Program.Start();
            SnapModeManager.CurrentSnapMode = SnapModeManager.SnapMode.Manual;
            Assert.Contains("left Classic", Frame(player, KeyCode.None));
        }

        [Fact]
        public void NextStartComesBackInTheSavedMode()
        {
            Frame(Program.Start(), KeyCode.T);
            Assert.Contains("Classic = false", File.ReadAllText(configFile));

            Restart();
            output.GetStringBuilder().Clear();
            Program.Start();
            Assert.Contains("ready, ESP snapping at start", output.ToString());
            Assert.Contains("ESP Auto, offers A B C D A-B B-C C-D, picked -1", output.ToString());
        }

        [Fact]
        public void ClassicOffersOnlyTheOriginalPoints()
        {
            Player player = Program.Start();
            Assert.Contains("ESP Auto, offers A B C D, picked -1", output.ToString());
            Assert.Contains("ESP Auto, offers A B C D A-B B-C C-D,", Frame(player, KeyCode.T));
        }

        [Fact]
        public void ClassicFilterKeepsEarlierPointsAndFollowsNewExtras()
        {
            Player player = Program.Start();
            Transform ghost = player.m_placementGhost.transform;

            // an extra point already in the caller's list stays
            List<Transform> points = new List<Transform> { ghost.GetChild(5) };
            ghost.gameObject.GetComponent<Piece>().GetSnapPoints(points);
            Assert.Equal("B-C A B C D", string.Join(" ", points.ConvertAll(point => point.name)));

            // ESP adds points to another piece: the index is rebuilt and that piece filtered too
            GameObject floor = Program.MakePiece("stone_floor", "F", "G", "H");
            ExtraSnapsAdder.AddExtraSnapPoints(new[] { floor });
            points.Clear();
            floor.GetComponent<Piece>().GetSnapPoints(points);
            Assert.Equal("F G H", string.Join(" ", points.ConvertAll(point => point.name)));
        }

        [Fact]
        public void QAndEStepOverTheOriginalPointsInClassic()
        {
            Player player = Program.Start();
            Assert.Contains("picked 3", Frame(player, KeyCode.Q));

            // outside Classic ESP has its way: Auto undoes the pick, Manual reaches ESP's points
            Frame(player, KeyCode.T);
            Assert.Contains("picked -1", Frame(player, KeyCode.Q));
            Frame(player, KeyCode.T);
            Assert.Contains("picked 6", Frame(player, KeyCode.Q));
        }
    }
}
