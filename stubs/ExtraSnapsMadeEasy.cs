// Replacement for the outside mod Extra Snap Points Made Easy (ESP), which can't be had here. Written
// from what the Classic Snap plug-in calls and hooks, not from ESP's own source: its toggle key steps
// its snap mode Auto -> Manual -> Auto, it adds extra snap points to piece prefabs, and in Auto it
// undoes the game's own Q/E pick. It hooks the game with Harmony patches of its own, as ESP does.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ExtraSnapsMadeEasy
{
    [BepInPlugin(PluginGuid, "Extra Snap Points Made Easy", "1.0.0")]
    public class ExtraSnapsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Searica.Valheim.ExtraSnapPointsMadeEasy";

        public static ExtraSnapsPlugin Instance;

        public ConfigEntry<KeyCode> ToggleManualSnap { get; private set; }

        public ConfigEntry<MessageHud.MessageType> NotificationType { get; private set; }

        private void Awake()
        {
            Instance = this;
            ToggleManualSnap = Config.Bind("Keybindings", "ToggleManualSnap", KeyCode.T,
                "Steps the snap mode: Auto -> Manual -> Auto.");
            NotificationType = Config.Bind("General", "NotificationType", MessageHud.MessageType.TopLeft,
                "Where the snap mode messages are shown.");
            ExtraSnapPoints.SnapPointManager.Instance = new ExtraSnapPoints.SnapPointManager();
            new Harmony(PluginGuid).PatchAll(typeof(ExtraSnapsPlugin).Assembly);
        }
    }
}

namespace ExtraSnapsMadeEasy.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    public static class SnapModeManager
    {
        public enum SnapMode
        {
            Auto,
            Manual
        }

        public static SnapMode CurrentSnapMode = SnapMode.Auto;

        public static event System.Action OnSnapModeChanged;

        public static void InvokeOnSnapModeChanged()
        {
            OnSnapModeChanged?.Invoke();
        }

        /// <summary>
        /// On the toggle key, the local building player steps the mode and is told the new one.
        /// </summary>
        [HarmonyPostfix]
        private static void UpdatePlacementGhostPostfix(Player __instance)
        {
            ExtraSnapsPlugin plugin = ExtraSnapsPlugin.Instance;
            if (__instance != Player.m_localPlayer || !__instance.InPlaceMode() || __instance.IsDead() ||
                !Input.GetKeyDown(plugin.ToggleManualSnap.Value))
            {
                return;
            }
            CurrentSnapMode = CurrentSnapMode == SnapMode.Auto ? SnapMode.Manual : SnapMode.Auto;
            InvokeOnSnapModeChanged();
            __instance.Message(plugin.NotificationType.Value, "Snap Mode: " + CurrentSnapMode, 0, null);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    public static class DisableVanillaManualSnapPatches
    {
        /// <summary>
        /// In Auto the game's own Q/E pick is undone; in Manual it stands.
        /// </summary>
        [HarmonyPostfix]
        private static void UpdatePlacementGhost_Postfix(Player __instance)
        {
            if (SnapModeManager.CurrentSnapMode == SnapModeManager.SnapMode.Auto)
            {
                ResetManualSnapPointToAuto(__instance);
            }
        }

        private static void ResetManualSnapPointToAuto(Player player)
        {
            Traverse.Create(player).Field("m_manualSnapPoint").SetValue(-1);
        }
    }
}

namespace ExtraSnapsMadeEasy.ExtraSnapPoints
{
    public class SnapPointManager
    {
        public static SnapPointManager Instance;

        public List<GameObject> AddedSnapPoints = new List<GameObject>();
    }

    public static class ExtraSnapsAdder
    {
        /// <summary>
        /// Adds an extra snap point between each two neighbouring snap points of each piece prefab,
        /// after its own, and lists it in AddedSnapPoints.
        /// </summary>
        public static void AddExtraSnapPoints(IEnumerable<GameObject> prefabs)
        {
            foreach (GameObject prefab in prefabs)
            {
                List<Transform> points = new List<Transform>();
                prefab.GetComponent<Piece>().GetSnapPoints(points);
                for (int i = 1; i < points.Count; i++)
                {
                    GameObject point = new GameObject(points[i - 1].name + "-" + points[i].name) { tag = "snappoint" };
                    point.transform.SetParent(prefab.transform);
                    SnapPointManager.Instance.AddedSnapPoints.Add(point);
                }
            }
        }
    }
}
