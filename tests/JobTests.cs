/*
 * Drives the plug-in end to end through helpers inherited from PluginTest. Each test builds the
 * truck scene, lets time run with Truck.Run, presses keys with Truck.Press or calls the game's
 * hooked methods. It then checks rack transforms, which items are kinematic, whether batteries
 * show, the saved layout and the log. Settings are changed through Value, which in the stub saves
 * the file and raises SettingChanged at once. Delays are pinned between two Run calls, not to an
 * exact time.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TruckArmory
{
    /// <summary>
    /// One test for each of the plug-in's jobs, through the plug-in as the loader and the game join it.
    /// </summary>
    public class JobTests : PluginTest
    {
        [Fact]
        public void Load_BindsSettingsPatchesTheGameAndKeepsTheManager()
        {
            string cfg = Path.Combine(ConfigPath, Plugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(ConfigPath);
            // Written before Truck.Load because ConfigFile reads the file only in its constructor,
            // and Bind looks keys up in that snapshot.
            File.WriteAllText(cfg, "[General]\nAutoOrganizeOnStart = false\nReturnSnapDistance = 5\n");
            Truck.Load();

            Assert.False(Plugin.AutoOrganizeOnStart.Value);
            // The file says 5, but Load clamps to the entry's range, which this shows ends at 1,
            // and the Save inside Bind writes 1 back.
            Assert.Equal(1f, Plugin.ReturnSnapDistance.Value);
            // Save writes one "Key = value" line per bound entry and puts descriptions on "#"
            // lines, so this counts the 14 bound settings.
            Assert.Equal(14, File.ReadAllLines(cfg).Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("ReturnSnapDistance = 1", File.ReadAllText(cfg));
            var patched = new[] { typeof(SemiFunc).GetMethod("OnLevelGenDone"), typeof(RunManager).GetMethod("LeaveToMainMenu"), typeof(GameDirector).GetMethod("OutroStart") };
            // Exactly one postfix each, so patching a second time would fail here.
            Assert.All(patched, m => Assert.Single(Harmony.GetPatchInfo(m).Postfixes));
            Assert.Equal("TruckArmory_Manager", Assert.Single(UnityEngine.Object.FindObjectsOfType<ArmoryManager>()).name);
            Assert.Contains("TruckArmory v1.0.1 loaded!", Output.ToString());

            UnityEngine.Object.Destroy(Truck.Plugin.gameObject);
            // Destroying the plug-in's object must unpatch all three methods.
            Assert.All(patched, m => Assert.Empty(Harmony.GetPatchInfo(m).Postfixes));
        }

        [Fact]
        public void LevelStart_SpawnsTheDefaultRacksWithTheirModel()
        {
            Truck.Start();

            var racks = Truck.Racks.ToList();
            Assert.Equal(8, racks.Count);
            // Racks at z 2.1 turn to 180° and those at z -2.1 to 0°, so both rows face in toward z
            // 0.
            AssertNear(new Vector3(4.2f, -1.12f, 2.1f), racks[0].position);
            Assert.Equal(180f, racks[0].eulerAngles.y, 2);
            AssertNear(new Vector3(6.48f, 0.08f, -2.1f), racks[7].position);
            Assert.Equal(0f, racks[7].eulerAngles.y, 2);
            var mesh = racks[0].GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(2, mesh.subMeshCount);
            Assert.All(racks[0].GetComponent<MeshRenderer>().sharedMaterials, m => Assert.NotNull(m.mainTexture));
        }

        [Fact]
        public void AutoOrganize_HangsTruckItemsByCategoryAfterADelay()
        {
            // At x 9.6, beyond the racks at x 4.2 to 6.48, this pistol must be left alone.
            var far = TruckScene.Spawn("Gun Pistol", new Vector3(9.6f, 0f, 0f));
            Truck.Load();
            SemiFunc.OnLevelGenDone();
            // Nothing is hung at 1.1 s and everything due is hung by 1.3 s, so the organize delay
            // lies between the two.
            Truck.Run(1.1f);
            Assert.DoesNotContain(Truck.Items, i => i.isKinematic);

            Truck.Run(0.2f);
            var rack = Truck.Racks.First();
            AssertNear(Hook(rack), Gun.transform.position);
            Assert.True(Gun.isKinematic);
            Assert.False(BatteryShown(Gun));
            // Items 3 and 4 share the row at local height 0.42, one slot of 1.76 / 6 ≈ 0.293
            // apart: local x 0.88 and about 0.587.
            AssertNear(rack.TransformPoint(new Vector3(0.88f, 0.42f, 0.16f)), Truck.Items[3].transform.position);
            AssertNear(rack.TransformPoint(new Vector3(0.88f - 1.76f / 6f, 0.42f, 0.16f)), Truck.Items[4].transform.position);
            Assert.False(Truck.Items[6].isKinematic);
            Assert.False(far.isKinematic);

            // Not in the shop.
            SemiFunc.InShop = true;
            // Nothing stays kinematic, so the items hung on the earlier level start are let go as
            // well.
            SemiFunc.OnLevelGenDone();
            Truck.Run(2f);
            Assert.DoesNotContain(Truck.Items, i => i.isKinematic);
        }

        [Fact]
        public void Upkeep_KeepsRackedItemsFrozenAndLetsGrabbedOnesGo()
        {
            Truck.Start();
            Truck.Run(2f);
            Assert.True(Gun.isKinematic);

            Gun.grabbed = true;
            Truck.Run(0.1f);
            Assert.False(Gun.isKinematic);
            Assert.True(BatteryShown(Gun));

            Gun.grabbed = false;
            // Dropped away from any hook, the pistol stays free.
            Gun.transform.position = new Vector3(5f, -1.4f, 0f);
            Truck.Run(2f);
            Assert.False(Gun.isKinematic);

            // The emptied weapon hook takes a grenade.
            var hook = Hook(Truck.Racks.First());
            // An offset of 0.1 m is inside the 0.42 m snap distance, and the grenade ends exactly
            // on the hook point.
            var grenade = TruckScene.Spawn("Grenade Shock", hook + new Vector3(0f, 0f, -0.1f));
            Truck.Run(0.5f);
            Assert.True(grenade.isKinematic);
            AssertNear(hook, grenade.transform.position);
        }

        [Fact]
        public void ReturnToRack_SnapsAnItemLetGoNearASlot()
        {
            Truck.Start();
            Gun.grabbed = true;
            Truck.Run(0.1f);
            Gun.grabbed = false;
            // Still free 1 s after release but hung by 2 s, so the return waits between one and
            // two seconds.
            Truck.Run(1f);
            Assert.False(Gun.isKinematic);
            Truck.Run(1f);
            Assert.True(Gun.isKinematic);
            Assert.Contains("[Sound] tick", Output.ToString());

            // Only closer than ReturnSnapDistance (0.42 m) to a slot that accepts the item.
            var hook = Hook(Truck.Racks.ElementAt(1));
            var near = TruckScene.Spawn("Grenade Shock", hook + new Vector3(0f, 0f, 0.3f));
            var off = TruckScene.Spawn("Grenade Shock", hook + new Vector3(0f, 0f, 0.5f));
            Truck.Run(0.5f);
            AssertNear(hook, near.transform.position);
            Assert.False(off.isKinematic);

            SemiFunc.InShop = true;
            // This offset is √(0.2² + 0.1²) ≈ 0.22 m, inside 0.42, so only the shop flag keeps the
            // item free.
            off.transform.position = hook + new Vector3(0f, -0.2f, 0.1f);
            Truck.Run(0.5f);
            Assert.False(off.isKinematic);
            SemiFunc.InShop = false;
            // Out of the shop again, the player standing at x 30 is what keeps the item free.
            PlayerAvatar.instance.transform.position = new Vector3(30f, 0f, 0f);
            Truck.Run(0.5f);
            Assert.False(off.isKinematic);
        }

        [Fact]
        public void F8_SpawnsARackWhereTheCameraAimsFacingItAndSaves()
        {
            Truck.Start();
            Plugin.EnableLayoutHotkeys.Value = true;
            Plugin.DefaultRackScale.Value = 1.2f;
            // At yaw 20° the aim from x 5.3 meets z 2.2 after moving 2.2 × tan 20° ≈ 0.80 along x,
            // so the rack lands near x 6.10, turned to 200° to face back toward the camera.
            Truck.Camera.transform.localRotation = Quaternion.Euler(0f, 20f, 0f);
            Truck.Press(KeyCode.F8);

            var rack = Truck.Racks.Last();
            Assert.Equal(9, Truck.Racks.Count());
            AssertNear(new Vector3(5.3f + 2.2f * (float)System.Math.Tan(20.0 * System.Math.PI / 180.0), 0.5f, 2.2f), rack.position);
            Assert.Equal(200f, rack.eulerAngles.y, 1);
            Assert.Equal(1.2f, rack.localScale.x, 3);
            var saved = SavedLayout().Racks.Last();
            // The 200° heading is saved as -160°, the same heading within -180..180.
            Assert.Equal(-160f, saved.rotY);

            // What is saved is what the next level start spawns.
            SemiFunc.OnLevelGenDone();
            Assert.Equal(9, Truck.Racks.Count());
            AssertNear(rack.position, Truck.Racks.Last().position);
        }

        [Fact]
        public void F7_MovesTheNearestRackAndItsItemsToWhereTheCameraAims()
        {
            Truck.Start();
            Plugin.EnableLayoutHotkeys.Value = true;
            // At yaw 30° from z 0.5, the aim meets z 2.2 after 1.7 m, moving 1.7 × tan 30° ≈ 0.98
            // along x to about x 5.18; the rack turns to 30° + 180° = 210°.
            AimFrom(new Vector3(4.2f, -1f, 0.5f), 30f);
            Truck.Press(KeyCode.F7);

            var rack = Truck.Racks.First();
            AssertNear(new Vector3(4.2f + 1.7f * (float)System.Math.Tan(30.0 * System.Math.PI / 180.0), -1f, 2.2f), rack.position);
            Assert.Equal(210f, rack.eulerAngles.y, 1);
            AssertNear(Hook(rack), Gun.transform.position);
            Assert.Equal(rack.position.x, SavedLayout().Racks[0].x, 3);
        }

        [Fact]
        public void F9_TurnsTheNearestRackAndItsItems()
        {
            Truck.Start();
            Plugin.EnableLayoutHotkeys.Value = true;
            AimFrom(new Vector3(4.2f, -1f, 0.5f), 0f);
            var rack = Truck.Racks.First();

            // Plain F9 turns +15° per press (180 → 195 → 210); with left Ctrl the step is -30°
            // (210 → 180), and with right Shift it is -15° (180 → 165).
            Truck.Press(KeyCode.F9);
            Truck.Press(KeyCode.F9);
            Assert.Equal(210f, rack.eulerAngles.y, 1);
            Truck.Press(KeyCode.LeftControl, KeyCode.F9);
            Assert.Equal(180f, rack.eulerAngles.y, 1);
            Truck.Press(KeyCode.RightShift, KeyCode.F9);
            Assert.Equal(165f, rack.eulerAngles.y, 1);
            AssertNear(Hook(rack), Gun.transform.position);
            Assert.Equal(165f, SavedLayout().Racks[0].rotY);
        }

        [Fact]
        public void F10_RemovesTheNearestRackWithinReachAndFreesItsItems()
        {
            Truck.Start();
            Plugin.EnableLayoutHotkeys.Value = true;
            // From z 6.6 the first rack is about 4.5 m away, out of reach, so nothing is removed.
            AimFrom(new Vector3(4.2f, -1f, 6.6f), 0f);
            Truck.Press(KeyCode.F10);
            Assert.Equal(8, Truck.Racks.Count());

            AimFrom(new Vector3(4.2f, -1f, 0.5f), 0f);
            var rack = Truck.Racks.First();
            Truck.Press(KeyCode.F10);
            Assert.True(rack == null);
            Assert.Equal(7, Truck.Racks.Count());
            Assert.False(Gun.isKinematic);
            Assert.True(BatteryShown(Gun));
            Assert.Equal(7, SavedLayout().Racks.Count);
        }

        [Fact]
        public void F6_HangsLooseItemsNow()
        {
            Truck.Load();
            // Turned off after Load but before the level start, so the start hangs nothing.
            Plugin.AutoOrganizeOnStart.Value = false;
            Plugin.EnableLayoutHotkeys.Value = true;
            SemiFunc.OnLevelGenDone();
            Truck.Run(2f);
            Assert.False(Gun.isKinematic);

            Truck.Press(KeyCode.F6);
            Assert.True(Gun.isKinematic);
            AssertNear(Hook(Truck.Racks.First()), Gun.transform.position);
        }

        [Fact]
        public void F11_SpawnsOneOfEachRackableItemAndRemovesThemAgain()
        {
            Truck.Start();
            Plugin.EnableLayoutHotkeys.Value = true;
            Truck.Press(KeyCode.F11);

            // The five spawned items are every grab object except the scene's own, one of each
            // kind in the order shown.
            var spawned = UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Except(Truck.Items).ToList();
            Assert.Equal(new[] { "Gun Pistol(Clone)", "Melee Bat(Clone)", "Drone Zap(Clone)", "Grenade Shock(Clone)", "Health Pack(Clone)" }, spawned.Select(i => i.name));
            Assert.All(spawned, i => Assert.True(i.isKinematic));
            AssertNear(Truck.Racks.First().TransformPoint(new Vector3(0.54f, 0.64f, 0.14f)), spawned[0].transform.position);

            Truck.Press(KeyCode.F11);
            // A second press removes the five items again.
            Assert.Equal(7, UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Length);
        }

        [Fact]
        public void LeaveToMainMenu_LetsEverythingGoAndRemovesTheRacks()
        {
            Truck.Start();
            RunManager.instance.LeaveToMainMenu();

            Assert.Empty(Truck.Racks);
            Assert.False(Gun.isKinematic);
            Assert.True(BatteryShown(Gun));
        }

        [Fact]
        public void Outro_LetsEveryRackedItemGo()
        {
            Truck.Start();
            // Nothing falls here, so return-to-rack would hang the items that stay at their slots
            // back on.
            Plugin.EnableReturnToRack.Value = false;
            GameDirector.instance.OutroStart();
            Truck.Run(1f);

            Assert.Equal(8, Truck.Racks.Count());
            Assert.DoesNotContain(Truck.Items, i => i.isKinematic || !BatteryShown(i));
        }

        [Fact]
        public void EnableMod_TearsDownWhenOffAndRebuildsWhenOn()
        {
            Truck.Start();
            // Value saves and raises SettingChanged at once; the teardown shows within 1 s, and
            // rebuilding and rehanging within 2 s.
            Plugin.EnableMod.Value = false;
            Truck.Run(1f);
            Assert.Empty(Truck.Racks);
            Assert.False(Gun.isKinematic);

            Plugin.EnableMod.Value = true;
            Truck.Run(2f);
            Assert.Equal(8, Truck.Racks.Count());
            Assert.True(Gun.isKinematic);
        }

        [Fact]
        public void Client_HidesBatteriesOfItemsAtASlotOnly()
        {
            // As a client the racks still spawn but items are not frozen; only the battery of an
            // item at a hook is hidden.
            SemiFunc.IsClient = true;
            Truck.Start();
            Assert.Equal(8, Truck.Racks.Count());
            Assert.False(Gun.isKinematic);
            Assert.True(BatteryShown(Gun));

            Gun.transform.position = Hook(Truck.Racks.First());
            Truck.Run(0.3f);
            Assert.False(BatteryShown(Gun));
            Assert.False(Gun.isKinematic);

            Gun.transform.position = new Vector3(5f, -1.4f, 0f);
            Truck.Run(0.3f);
            Assert.True(BatteryShown(Gun));
        }

        [Fact]
        public void LayoutFile_IsWhatTheLevelStartSpawns()
        {
            WriteLayout("{\"Racks\":[{\"x\":1,\"y\":0,\"z\":2,\"rotY\":90,\"scale\":0},{\"x\":2,\"y\":0,\"z\":2,\"scale\":0.2},{\"x\":3,\"y\":0,\"z\":2,\"scale\":3}]}");
            Truck.Start();
            var racks = Truck.Racks.ToList();
            AssertNear(new Vector3(1f, 0f, 2f), racks[0].position);
            Assert.Equal(90f, racks[0].eulerAngles.y, 2);
            // A missing or zero scale is 1, and scales are clamped to 0.4..2.
            Assert.Equal(new[] { 1f, 0.4f, 2f }, racks.Select(r => r.localScale.x));

            // An empty Racks list means no racks at all, not the defaults.
            WriteLayout("{\"Racks\": []}");
            SemiFunc.OnLevelGenDone();
            Assert.Empty(Truck.Racks);

            // A file without Racks spawns the 8 default racks.
            WriteLayout("{}");
            SemiFunc.OnLevelGenDone();
            Assert.Equal(8, Truck.Racks.Count());

            // Cut-off JSON makes JsonUtility throw, so the plug-in logs a warning and spawns the 8
            // defaults.
            WriteLayout("{\"Racks\": [");
            SemiFunc.OnLevelGenDone();
            Assert.Equal(8, Truck.Racks.Count());
            Assert.Contains("[Warning:TruckArmory] Failed to load layout file", Output.ToString());
        }
    }
}
