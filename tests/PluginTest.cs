using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TruckArmory
{
    /// <summary>
    /// Each test starts from an empty truck scene and a config folder of its own, and ends by
    /// destroying the plug-in, which unpatches the game.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "truckarmory-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Output = new StringWriter();
        protected readonly TruckScene Truck;

        protected PluginTest()
        {
            Console.SetOut(Output);
            SemiFunc.InArena = SemiFunc.InShop = SemiFunc.IsClient = false;
            Truck = new TruckScene(ConfigPath);
        }

        protected string LayoutPath => Path.Combine(ConfigPath, "truck_armory_layout.json");
        protected PhysGrabObject Gun => Truck.Items[0];

        /// <summary>
        /// The first weapon hook of a rack, where the first weapon hangs.
        /// </summary>
        protected static Vector3 Hook(Transform rack) => rack.TransformPoint(new Vector3(0.54f, 1.04f, 0.14f));

        protected static bool BatteryShown(PhysGrabObject item) => item.GetComponentInChildren<BatteryVisualLogic>(true).gameObject.activeSelf;

        protected static void AssertNear(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"expected {expected}, was {actual}");

        protected void WriteLayout(string json)
        {
            Directory.CreateDirectory(ConfigPath);
            File.WriteAllText(LayoutPath, json);
        }

        protected RackLayoutFile SavedLayout() => JsonUtility.FromJson<RackLayoutFile>(File.ReadAllText(LayoutPath));

        /// <summary>
        /// Stands the player so that the camera is at the given place; the first rack is then the
        /// nearest for (4.2, -1, 0.5).
        /// </summary>
        protected void AimFrom(Vector3 camera, float yaw)
        {
            PlayerAvatar.instance.transform.position = camera - new Vector3(0f, 2f, 0f);
            Truck.Camera.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Truck.Plugin?.gameObject);
            Directory.Delete(ConfigPath, true);
        }
    }
}
