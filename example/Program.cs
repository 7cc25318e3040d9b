// The start: does the host's part around the plug-in, and no more. BepInEx loads ESP, then Classic
// Snap; the game loads a piece, ESP adds its snap points, and the local player builds with a ghost
// of the piece. Each argument names a key (T, Q, E or None), held for one frame.
using System;
using System.Collections.Generic;
using ExtraSnapsMadeEasy;
using ExtraSnapsMadeEasy.ExtraSnapPoints;
using ExtraSnapsMadeEasy.Patches;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.ClassicSnap.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Player player = Start();
            foreach (string key in args)
            {
                Frame(player, Enum.Parse<KeyCode>(key, true));
            }
        }

        /// <summary>
        /// Loads the mods and the piece, and sets the local player building it.
        /// </summary>
        public static Player Start()
        {
            // BepInEx: the plug-in's hard dependency first
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<ExtraSnapsPlugin>();
            manager.AddComponent<Plugin>();

            GameObject prefab = MakePiece("wood_wall", "A", "B", "C", "D");
            ExtraSnapsAdder.AddExtraSnapPoints(new List<GameObject> { prefab });

            Player player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = player;
            player.m_placementGhost = UnityEngine.Object.Instantiate(prefab);
            Show(player);
            return player;
        }

        public static GameObject MakePiece(string name, params string[] snapPoints)
        {
            GameObject piece = new GameObject(name);
            piece.AddComponent<Piece>();
            foreach (string point in snapPoints)
            {
                new GameObject(point) { tag = "snappoint" }.transform.SetParent(piece.transform);
            }
            return piece;
        }

        /// <summary>
        /// Holds the key down for one frame of the placement update, then shows what the player sees.
        /// </summary>
        public static void Frame(Player player, KeyCode key)
        {
            Console.WriteLine("-- " + key);
            Input.Pressed = key;
            player.UpdatePlacementGhost(false);
            Input.Pressed = KeyCode.None;
            Show(player);
        }

        private static void Show(Player player)
        {
            List<Transform> points = new List<Transform>();
            player.m_placementGhost?.GetComponent<Piece>().GetSnapPoints(points);
            Console.WriteLine("ESP " + SnapModeManager.CurrentSnapMode + ", offers " +
                string.Join(" ", points.ConvertAll(point => point.name)) +
                ", picked " + Traverse.Create(player).Field("m_manualSnapPoint").GetValue());
        }
    }
}
