using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace TruckArmory
{
    /// <summary>
    /// Does the game's and the loader's part, and no more: a small truck scene, the plug-in loaded
    /// into it as the loader loads it, frames and keys. The start and the tests share it.
    /// </summary>
    public class TruckScene
    {
        public const float FrameTime = 0.05f;

        public readonly Transform Anchor;
        public readonly Camera Camera;
        public readonly List<PhysGrabObject> Items = new List<PhysGrabObject>();
        public Plugin Plugin;

        /// <summary>
        /// Builds the truck in an empty scene, with the loader's config folder at configPath.
        /// </summary>
        public TruckScene(string configPath)
        {
            Scene.Clear();
            Paths.ConfigPath = configPath;
            Anchor = Add<TruckSafetySpawnPoint>("Truck Safety Spawn Point").transform;
            // The truck's two side walls, which the layout hotkeys aim at.
            foreach (float z in new[] { 2.25f, -2.25f })
            {
                var wall = Add<BoxCollider>("Truck Wall");
                wall.transform.localPosition = new Vector3(5.3f, 0f, z);
                wall.size = new Vector3(6f, 3f, 0.1f);
            }
            // The player stands in the truck; the camera looks along +z at the left wall.
            var player = Add<PlayerAvatar>("Player");
            player.transform.localPosition = new Vector3(5.3f, -1.5f, 0f);
            Camera = Add<Camera>("Main Camera");
            Camera.transform.SetParent(player.transform, false);
            Camera.transform.localPosition = new Vector3(0f, 2f, 0f);
            var director = Add<GameDirector>("Game Director");
            director.MainCamera = Camera;
            director.PlayerList.Add(player);
            var menu = Add<MenuManager>("Menu Manager");
            menu.soundConfirm = new Sound { name = "confirm" };
            menu.soundTick = new Sound { name = "tick" };
            menu.soundDeny = new Sound { name = "deny" };
            Add<RunManager>("Run Manager");
            Add<StatsManager>("Stats Manager");

            // The game's item list, and what lies loose on the truck's floor.
            AddItem("Gun Pistol", SemiFunc.itemType.gun, itemVolume.medium);
            AddItem("Melee Bat", SemiFunc.itemType.melee, itemVolume.medium);
            AddItem("Drone Zap", SemiFunc.itemType.drone, itemVolume.small);
            AddItem("Grenade Shock", SemiFunc.itemType.grenade, itemVolume.small);
            AddItem("Health Pack", SemiFunc.itemType.healthPack, itemVolume.pack);
            AddItem("Cart", SemiFunc.itemType.cart, itemVolume.large);
            foreach (var name in new[] { "Gun Pistol", "Melee Bat", "Drone Zap", "Grenade Shock", "Grenade Shock", "Health Pack", "Cart" })
                Items.Add(Spawn(name, new Vector3(2f + Items.Count * 0.6f, -1.4f, 0.8f)));
        }

        public IEnumerable<Transform> Racks => Enumerable.Range(0, Anchor.childCount).Select(Anchor.GetChild);

        private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        /// <summary>
        /// An item of the game's list, its prefab registered under Items/name as the game's
        /// resources hold it: grab physics, attributes and a battery visual on a child.
        /// </summary>
        public Item AddItem(string name, SemiFunc.itemType type, itemVolume volume)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<PhysGrabObject>();
            var item = new Item { name = name, itemName = name, itemType = type, itemVolume = volume, prefab = prefab };
            prefab.AddComponent<ItemAttributes>().item = item;
            new GameObject("Battery").AddComponent<BatteryVisualLogic>().transform.SetParent(prefab.transform, false);
            Resources.Register("Items/" + name, prefab);
            StatsManager.instance.itemDictionary[name] = item;
            return item;
        }

        public static PhysGrabObject Spawn(string name, Vector3 position) =>
            Object.Instantiate(Resources.Load<GameObject>("Items/" + name), position, Quaternion.identity).GetComponent<PhysGrabObject>();

        /// <summary>
        /// Loads the plug-in as the loader does.
        /// </summary>
        public void Load() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        /// <summary>
        /// Loads the plug-in and runs the level that generation has just made.
        /// </summary>
        public void Start()
        {
            Load();
            SemiFunc.OnLevelGenDone();
            Run(2f);
        }

        public void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 0.001f; t += FrameTime) Scene.Step(FrameTime);
        }

        /// <summary>
        /// Holds the keys together for one frame, as in Shift+F9.
        /// </summary>
        public void Press(params KeyCode[] keys)
        {
            foreach (var key in keys) Input.Press(key);
            Scene.Step(FrameTime);
            foreach (var key in keys) Input.Release(key);
        }
    }
}
