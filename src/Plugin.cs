using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.ClassicSnap
{
    /// <summary>
    /// Adds a Classic snap mode beside the snap modes that Extra Snap Points Made Easy
    /// already has. In Classic only the game's original snap points are shown, and
    /// Q/E steps between them just as in the base game. The mode is switched in game
    /// with the key ESP binds to its own "toggle manual snap" action, in ESP's config
    /// file. None of ESP's files are touched.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(EspGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cysalia.classicsnap";
        public const string PluginName = "Classic Snap";
        public const string PluginVersion = "1.0.0";

        private const string EspGuid = "Searica.Valheim.ExtraSnapPointsMadeEasy";
        private const string ClassicName = "Classic";

        private static ManualLogSource log;
        private static ConfigEntry<bool> classicSnap;

        private void Awake()
        {
            log = Logger;
            classicSnap = Config.Bind("General", ClassicName, true,
                "Whether Classic mode is on: only the game's original snap points, and " +
                "Q/E picks the snap point as in the base game. Switched in game with Extra " +
                "Snap Points' Toggle Manual Snap Mode key, which cycles Classic -> Auto -> " +
                "Manual. Remembered between sessions.");

            try
            {
                // If anything cannot be resolved, the mod returns before any patch is applied, so
                // ESP keeps running unchanged.
                if (!Resolve())
                {
                    log.LogWarning("Extra Snap Points Made Easy internals not found " +
                        "(renamed in an update?). Classic Snap is off.");
                    return;
                }

                Harmony harmony = new Harmony(PluginGuid);
                // The Piece.GetSnapPoints patch is applied here through its attribute. The ESP
                // methods are patched by hand because their types are only known at run time.
                harmony.PatchAll(typeof(Plugin).Assembly);
                PatchEsp(harmony);
                log.LogInfo("ready, " + (classicSnap.Value ? ClassicName : "ESP snapping") + " at start");
            }
            catch (System.Exception error)
            {
                log.LogWarning("could not hook Extra Snap Points Made Easy, Classic Snap is off: " + error);
            }
        }

        // ---------------------------------------------------------------
        // hooking ESP, from outside, on the anchors it names itself

        private static object espPlugin;
        private static PropertyInfo espToggleManualKey;
        private static PropertyInfo espNotificationType;
        private static FieldInfo espModeField;
        private static object espModeAuto;
        private static object espModeManual;
        private static MethodInfo espModeChanged;
        private static object espSnapPointManager;
        private static FieldInfo espAddedSnapPoints;

        private static bool Resolve()
        {
            System.Type espType = AccessTools.TypeByName("ExtraSnapsMadeEasy.ExtraSnapsPlugin");
            System.Type modeManagerType = AccessTools.TypeByName("ExtraSnapsMadeEasy.Patches.SnapModeManager");
            System.Type managerType = AccessTools.TypeByName("ExtraSnapsMadeEasy.ExtraSnapPoints.SnapPointManager");
            if (espType == null || modeManagerType == null || managerType == null)
            {
                return false;
            }

            espPlugin = AccessTools.Field(espType, "Instance")?.GetValue(null);
            espToggleManualKey = AccessTools.Property(espType, "ToggleManualSnap");
            espNotificationType = AccessTools.Property(espType, "NotificationType");
            espModeField = AccessTools.Field(modeManagerType, "CurrentSnapMode");
            espModeChanged = AccessTools.Method(modeManagerType, "InvokeOnSnapModeChanged");
            espSnapPointManager = AccessTools.Field(managerType, "Instance")?.GetValue(null);
            espAddedSnapPoints = AccessTools.Field(managerType, "AddedSnapPoints");

            // espModeChanged is left out on purpose because SetEspMode tolerates it being null.
            if (espPlugin == null || espToggleManualKey == null || espNotificationType == null ||
                espModeField == null || espSnapPointManager == null || espAddedSnapPoints == null)
            {
                return false;
            }

            // Enum.Parse throws if ESP renamed these members. Awake's catch turns that into the
            // warning and leaves the mod off.
            espModeAuto = System.Enum.Parse(espModeField.FieldType, "Auto");
            espModeManual = System.Enum.Parse(espModeField.FieldType, "Manual");
            return true;
        }

        /// <summary>
        /// Hooks the ESP methods that read the mode key, step or reset the manual
        /// snap point, and add extra snap points.
        /// </summary>
        private static void PatchEsp(Harmony harmony)
        {
            System.Type modePatches = espModeField.DeclaringType;
            System.Type disableVanillaManual = AccessTools.TypeByName("ExtraSnapsMadeEasy.Patches.DisableVanillaManualSnapPatches");
            System.Type adder = AccessTools.TypeByName("ExtraSnapsMadeEasy.ExtraSnapPoints.ExtraSnapsAdder");

            // ESP reads its mode key and notifies the mode change here
            Patch(harmony, AccessTools.Method(modePatches, "UpdatePlacementGhostPostfix"),
                nameof(ModeKey_Prefix), nameof(ModeKey_Postfix));

            // while in Classic, ESP does no shifting, stepping or reset of its own
            Patch(harmony, AccessTools.Method(disableVanillaManual, "UpdatePlacementGhost_Postfix"),
                nameof(SkipInClassic), null);
            Patch(harmony, AccessTools.Method(disableVanillaManual, "ResetManualSnapPointToAuto"),
                nameof(SkipInClassic), null);

            // whenever ESP adds points, the first extra point index is rebuilt on next use
            Patch(harmony, AccessTools.Method(adder, "AddExtraSnapPoints"),
                null, nameof(MarkIndexDirty));
        }

        private static void Patch(Harmony harmony, MethodInfo target, string prefix, string postfix)
        {
            if (target == null)
            {
                // Throwing here aborts Awake into its catch. Patches already applied by this point
                // stay in place.
                throw new System.MissingMethodException("an Extra Snap Points Made Easy method for " + (prefix ?? postfix));
            }
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
        }

        private static readonly AccessTools.FieldRef<Player, int> manualSnapPoint =
            AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");

        // ---------------------------------------------------------------
        // the Classic mode itself

        /// <summary>
        /// Runs before ESP reads its mode key: switching into Classic, or out again into
        /// Auto, is handled here instead of by ESP, and ESP's own step is skipped.
        /// </summary>
        private static bool ModeKey_Prefix(Player __0)
        {
            Player player = __0;
            // Only the live, building local player can switch modes. Every other call is passed on
            // to ESP untouched.
            if (player == null || player != Player.m_localPlayer || !player.InPlaceMode() || player.IsDead())
            {
                return true;
            }

            // The key is read on every call rather than cached, so a change in ESP's config takes
            // effect at once.
            KeyCode key = ((ConfigEntry<KeyCode>)espToggleManualKey.GetValue(espPlugin)).Value;
            if (!Input.GetKeyDown(key))
            {
                return true;
            }

            // In Classic the key always leads to Auto. ESP's handler is skipped so that it does
            // not also step its own mode on the same key press.
            if (classicSnap.Value)
            {
                SetClassic(false, player);
                SetEspMode(espModeAuto);
                Notify(player, "Snap Mode: Auto");
                return false;
            }

            // ESP's own cycle would go from Manual back to Auto; Classic takes that step instead
            if (espModeField.GetValue(null).Equals(espModeManual))
            {
                SetEspMode(espModeAuto);
                SetClassic(true, player);
                Notify(player, "Snap Mode: Classic");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs after ESP's key handling: leaves Classic once ESP is in a mode other than Auto.
        /// </summary>
        private static void ModeKey_Postfix(Player __0)
        {
            // If ESP's own handling moved it off Auto, Classic no longer matches the mode and is
            // switched off.
            if (classicSnap.Value && !espModeField.GetValue(null).Equals(espModeAuto))
            {
                SetClassic(false, __0);
            }
        }

        /// <summary>
        /// Prefix for an ESP method that should not run while in Classic.
        /// </summary>
        private static bool SkipInClassic()
        {
            return !classicSnap.Value;
        }

        private static void SetClassic(bool on, Player player)
        {
            if (classicSnap.Value != on)
            {
                log.LogInfo(on ? "switched to Classic" : "left Classic");
            }
            // Setting a ConfigEntry value saves it, which is how the mode persists between
            // sessions.
            classicSnap.Value = on;

            // drop any manually picked snap point
            if (player != null)
            {
                // A value of -1 returns the placement to the game's default snap point selection,
                // so an index picked in another mode does not carry over.
                manualSnapPoint(player) = -1;
            }
        }

        private static void SetEspMode(object mode)
        {
            espModeField.SetValue(null, mode);
            // The change event is optional and is not checked in Resolve, so a missing method only
            // skips ESP's listeners.
            espModeChanged?.Invoke(null, null);
        }

        private static void Notify(Player player, string text)
        {
            object type = ((ConfigEntryBase)espNotificationType.GetValue(espPlugin)).BoxedValue;
            player.Message((MessageHud.MessageType)type, text, 0, null);
        }

        // ---------------------------------------------------------------
        // the first extra point index, for each piece type

        /// <summary>
        /// For each prefab name, the lowest sibling index of a point ESP added under it,
        /// taken from the list ESP keeps. Rebuilt on the first read after ESP adds points.
        /// </summary>
        private static readonly Dictionary<string, int> firstExtraIndex = new Dictionary<string, int>();
        private static readonly Dictionary<int, int> firstExtraIndexByInstance = new Dictionary<int, int>();
        private static bool indexDirty = true;

        [HarmonyPatch(typeof(Piece), nameof(Piece.GetSnapPoints), typeof(List<Transform>))]
        private static class PieceGetSnapPointsPatch
        {
            private static void Prefix(List<Transform> points, out int __state)
            {
                // This records how many points the caller's list held before the call. Only
                // entries added by this call get filtered, and a null list counts as 0.
                __state = points?.Count ?? 0;
            }

            private static void Postfix(Piece __instance, List<Transform> points, int __state)
            {
                // If this call added nothing, there is nothing to filter.
                if (!classicSnap.Value || points == null || points.Count <= __state)
                {
                    return;
                }

                int first = FirstExtraIndex(__instance);
                // A result of -1 means ESP added nothing under this prefab name, so every point is
                // an original one.
                if (first < 0)
                {
                    return;
                }

                // points of this piece at or above the first extra index are ESP's and go
                Transform pieceTransform = __instance.transform;
                // The loop walks backwards so that RemoveAt does not shift the entries still to be
                // checked, and it stops at __state so that points already in the list before this
                // call are never touched.
                for (int i = points.Count - 1; i >= __state; i--)
                {
                    Transform point = points[i];
                    // Only children of this piece are compared, because sibling indices from
                    // another parent say nothing about this piece's extra points. A point below
                    // the first extra index is one of the game's own and stays.
                    if (point != null && point.parent == pieceTransform && point.GetSiblingIndex() >= first)
                    {
                        points.RemoveAt(i);
                    }
                }
            }
        }

        private static void MarkIndexDirty()
        {
            indexDirty = true;
        }

        private static int FirstExtraIndex(Piece piece)
        {
            if (indexDirty)
            {
                RebuildIndex();
            }

            int id = piece.GetInstanceID();
            if (firstExtraIndexByInstance.TryGetValue(id, out int index))
            {
                return index;
            }

            // Pieces are matched by prefab name, so a clone shares the entry built from whichever
            // instance ESP's list holds.
            if (!firstExtraIndex.TryGetValue(Utils.GetPrefabName(piece.gameObject), out index))
            {
                index = -1;
            }
            // This caps the cache's growth. Entries are cheap to recompute, so clearing it all at
            // once only costs a few lookups.
            if (firstExtraIndexByInstance.Count > 100000)
            {
                firstExtraIndexByInstance.Clear();
            }
            // Every lookup is cached by instance ID, including a miss (-1), so each piece costs at
            // most one prefab name lookup until the next rebuild clears the cache.
            firstExtraIndexByInstance[id] = index;
            return index;
        }

        private static void RebuildIndex()
        {
            indexDirty = false;
            // The flag is cleared first, so a missing or wrongly typed list is not looked up again
            // on every read. It is only reread after ESP adds points again.
            if (espAddedSnapPoints.GetValue(espSnapPointManager) is not List<GameObject> added)
            {
                return;
            }

            foreach (GameObject point in added)
            {
                // Destroyed entries and points with no parent are skipped, since they have no
                // owner to index.
                Transform owner = point == null ? null : point.transform.parent;
                if (owner == null)
                {
                    continue;
                }
                int index = point.transform.GetSiblingIndex();
                // This keeps the smallest sibling index per owner name. For example, extra points
                // at indices 7, 5 and 9 give 5, so indices 5 and above count as ESP's.
                if (!firstExtraIndex.TryGetValue(owner.name, out int best) || index < best)
                {
                    firstExtraIndex[owner.name] = index;
                }
            }
            // Cached per-instance results may be stale after a rebuild, so they are dropped.
            firstExtraIndexByInstance.Clear();
            log.LogInfo($"indexed extra snap points on {firstExtraIndex.Count} piece prefabs");
        }
    }
}
