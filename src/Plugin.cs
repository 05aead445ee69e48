/*
 * Entry point for BepInEx. Awake stores the logger and instance, binds settings under General and
 * Hotkeys, reacts to the master switch being turned on or off, applies every Harmony patch in the
 * assembly, and creates a persistent object that carries the armory manager. Other classes read
 * the static config entries directly, as RackSlot does with StackDuplicates.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TruckArmory
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.velvatec.truckarmory";
        public const string PluginName = "TruckArmory";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Static so patches and the manager can log and read the plugin without holding a
        /// reference to it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        internal static ConfigEntry<bool> EnableMod;
        internal static ConfigEntry<bool> ShowRackModel;
        internal static ConfigEntry<bool> AutoOrganizeOnStart;
        internal static ConfigEntry<bool> EnableReturnToRack;
        internal static ConfigEntry<bool> StackDuplicates;
        internal static ConfigEntry<bool> HideBatteryWhileRacked;
        internal static ConfigEntry<float> ReturnSnapDistance;
        internal static ConfigEntry<float> DefaultRackScale;
        internal static ConfigEntry<bool> EnableLayoutHotkeys;
        internal static ConfigEntry<KeyCode> SpawnRackKey;
        internal static ConfigEntry<KeyCode> MoveNearestKey;
        internal static ConfigEntry<KeyCode> RotateNearestKey;
        internal static ConfigEntry<KeyCode> RemoveNearestKey;
        internal static ConfigEntry<KeyCode> ReorganizeNowKey;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            EnableMod = Config.Bind("General", "EnableMod", true, "Master switch for TruckArmory.");
            ShowRackModel = Config.Bind("General", "ShowRackModel", true,
                "Show the 3D wall-mounted pegboard models inside the truck.");
            AutoOrganizeOnStart = Config.Bind("General", "AutoOrganizeOnStart", true,
                "Automatically hang purchased weapons and equipment onto the wall racks when a level starts.");
            EnableReturnToRack = Config.Bind("General", "EnableReturnToRack", true,
                "Snap items back onto empty/matching rack hooks when released near a pegboard.");
            StackDuplicates = Config.Bind("General", "StackDuplicates", true,
                "Stack identical items neatly on the same hook/shelf slot (up to 6 on hooks, 10 on shelf).");
            HideBatteryWhileRacked = Config.Bind("General", "HideBatteryWhileRacked", true,
                "Hide floating battery/energy bars on items while they are hanging on the armory racks (reappears immediately when grabbed).");
            // AcceptableValueRange keeps the snap distance between 0.15 and 1.0 metres, even when
            // a value outside that range is typed into the config file.
            ReturnSnapDistance = Config.Bind("General", "ReturnSnapDistance", 0.42f,
                new ConfigDescription("Distance (meters) from an empty/matching rack slot at which a released item snaps onto it.",
                new AcceptableValueRange<float>(0.15f, 1.0f)));
            DefaultRackScale = Config.Bind("General", "DefaultRackScale", 1.0f,
                new ConfigDescription("Default scale for newly spawned racks.",
                new AcceptableValueRange<float>(0.5f, 1.6f)));

            // The layout hotkeys are off by default, so players have to enable them before the key
            // entries below do anything.
            EnableLayoutHotkeys = Config.Bind("Hotkeys", "EnableLayoutHotkeys", false,
                "Enable rack layout builder hotkeys (F8 spawn, F7 move nearest, F9 rotate nearest, F10 remove nearest, F6 reorganize, F11 test arsenal).");
            SpawnRackKey = Config.Bind("Hotkeys", "SpawnRackKey", KeyCode.F8,
                "Aim at a wall in the truck and press to SPAWN a new rack there (auto-saves layout).");
            MoveNearestKey = Config.Bind("Hotkeys", "MoveNearestKey", KeyCode.F7,
                "Aim at a wall and press to MOVE the nearest rack there (auto-saves layout).");
            RotateNearestKey = Config.Bind("Hotkeys", "RotateNearestKey", KeyCode.F9,
                "Rotate nearest rack +15 deg (Shift+F9 = -15 deg, Ctrl+F9 = snap to 90 deg).");
            RemoveNearestKey = Config.Bind("Hotkeys", "RemoveNearestKey", KeyCode.F10,
                "Remove the nearest rack within 3.5m (auto-saves layout).");
            ReorganizeNowKey = Config.Bind("Hotkeys", "ReorganizeNowKey", KeyCode.F6,
                "Re-hang all loose truck items across all placed racks immediately.");

            // Turning the master switch off at runtime tears the manager's state down right away,
            // and turning it back on runs the level-ready setup again without waiting for a new
            // level.
            EnableMod.SettingChanged += (_, _) =>
            {
                if (!EnableMod.Value) ArmoryManager.Cleanup();
                else ArmoryManager.OnLevelReady();
            };

            // The GUID doubles as the Harmony ID, so UnpatchAll with it removes only this plugin's
            // patches.
            _harmony = new Harmony(PluginGuid);
            // PatchAll scans this assembly for [HarmonyPatch] classes such as LifecyclePatches, so
            // a new patch class only needs the attribute.
            _harmony.PatchAll();

            // DontDestroyOnLoad keeps the manager object alive across scene loads, so one instance
            // serves every level of a run.
            var go = new GameObject("TruckArmory_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ArmoryManager>();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded!");
        }

        /// <summary>
        /// The null-conditional call covers the case where Awake failed before the Harmony instance
        /// was created.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchAll(PluginGuid);
    }
}
