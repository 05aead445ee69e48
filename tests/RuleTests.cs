/*
 * Exercises the rack placement rules end to end: each test writes a layout, spawns items into the
 * truck, triggers level generation and runs the truck for a while, then checks where items ended
 * up by their world position and whether they were made kinematic. A racked item is recognised
 * only by being kinematic, and its slot by its position in the rack's local space. The last test
 * also calls the loader's private OBJ parser through reflection to check fan triangulation on its
 * own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace TruckArmory
{
    /// <summary>
    /// The rules that the jobs rest on: slot order and stack limits, classification, the anchor,
    /// and the OBJ/MTL loader.
    /// </summary>
    public class RuleTests : PluginTest
    {
        /// <summary>
        /// One rack at local (4.2, -1.12, 2.1) from the anchor, turned 180 degrees; the anchor test
        /// checks that first position against the healer.
        /// </summary>
        private const string OneRack = "{\"Racks\":[{\"x\":4.2,\"y\":-1.12,\"z\":2.1,\"rotY\":180,\"scale\":1}]}";

        /// <summary>
        /// Returns the spawned items in input order, so a test can name an item by the order it was
        /// queued for a slot.
        /// </summary>
        private List<PhysGrabObject> LoadOneRackWith(IEnumerable<string> items)
        {
            WriteLayout(OneRack);
            // Clears items already in the truck so that only the spawned ones compete for the 16
            // slots.
            foreach (var item in Truck.Items) UnityEngine.Object.Destroy(item.gameObject);
            var spawned = items.Select(name => TruckScene.Spawn(name, new Vector3(3f, -1.4f, 0f))).ToList();
            Truck.Load();
            return spawned;
        }

        [Fact]
        public void Slots_FillOwnCategoryThenAnyThenStack_UpTo6OnHooksAnd10OnShelves()
        {
            // 125 items is one more than the 124 that full stacks can hold, so one always stays
            // loose.
            var grenades = LoadOneRackWith(Enumerable.Repeat("Grenade Shock", 125));
            SemiFunc.OnLevelGenDone();
            Truck.Run(2f);

            var rack = Truck.Racks.Single();
            // Items 0 to 6 take the seven shelf slots that match the grenade category.
            AssertNear(rack.TransformPoint(new Vector3(0.88f, 0.42f, 0.16f)), grenades[0].transform.position);
            // Item 7 is the first to overflow into a slot of any category, a hook.
            AssertNear(Hook(rack), grenades[7].transform.position);
            // Items 0 to 15 fill all 16 slots, so item 16 is the first stacked one, 0.045 further
            // along the hook.
            AssertNear(Hook(rack) + rack.rotation * new Vector3(0f, 0f, 0.045f), grenades[16].transform.position);
            // Nine hooks times five extra items is 45 stacked items, 16 to 60, so item 61 is the
            // first stacked on the first shelf.
            AssertNear(rack.TransformPoint(new Vector3(0.88f, 0.455f, 0.185f)), grenades[61].transform.position);
            Assert.Equal(3 * 6 + 6 * 6 + 7 * 10, grenades.Count(g => g.isKinematic));

            // With StackDuplicates off every one of the 16 slots holds one item.
            Plugin.StackDuplicates.Value = false;
            SemiFunc.OnLevelGenDone();
            Truck.Run(2f);
            // Running level generation again re-places the same items, now one per slot.
            Assert.Equal(16, grenades.Count(g => g.isKinematic));
        }

        [Fact]
        public void Items_AreClassifiedByTypeAndOnlyRackedAtKnownVolumes()
        {
            var kinds = new (SemiFunc.itemType Type, itemVolume Volume, string Slot)[]
            {
                (SemiFunc.itemType.gun, itemVolume.small, "weapon"), (SemiFunc.itemType.melee, itemVolume.medium, "weapon"),
                (SemiFunc.itemType.drone, itemVolume.crystal, "tech"), (SemiFunc.itemType.orb, itemVolume.pack, "tech"),
                (SemiFunc.itemType.tracker, itemVolume.small, "tech"), (SemiFunc.itemType.tool, itemVolume.small, "tech"),
                (SemiFunc.itemType.power_crystal, itemVolume.small, "shelf"), (SemiFunc.itemType.grenade, itemVolume.small, "shelf"),
                (SemiFunc.itemType.healthPack, itemVolume.small, "shelf"), (SemiFunc.itemType.mine, itemVolume.small, "shelf"),
                (SemiFunc.itemType.cart, itemVolume.small, "none"), (SemiFunc.itemType.gun, itemVolume.large, "none"),
                (SemiFunc.itemType.grenade, itemVolume.tall, "none")
            };
            // Registers one item kind per row so each row's type and volume can be spawned by
            // name.
            for (int i = 0; i < kinds.Length; i++) Truck.AddItem("Kind " + i, kinds[i].Type, kinds[i].Volume);
            var items = LoadOneRackWith(kinds.Select((_, i) => "Kind " + i));
            SemiFunc.OnLevelGenDone();
            Truck.Run(2f);

            var rack = Truck.Racks.Single();
            string SlotOf(PhysGrabObject item)
            {
                // A loose item counts as unracked whatever its position.
                if (!item.isKinematic) return "none";
                Vector3 local = rack.InverseTransformPoint(item.transform.position);
                // Shelves are told apart by local height 0.42 and weapon hooks by local x 0.54;
                // any other racked position counts as tech.
                return System.Math.Abs(local.y - 0.42f) < 0.001f ? "shelf" : System.Math.Abs(local.x - 0.54f) < 0.001f ? "weapon" : "tech";
            }
            Assert.Equal(kinds.Select(k => k.Slot), items.Select(SlotOf));
        }

        [Fact]
        public void Racks_AnchorToTheSpawnPointElseTheHealer_AndNeverInTheArena()
        {
            // In the arena, starting the truck builds no racks at all.
            SemiFunc.InArena = true;
            Truck.Start();
            Assert.Empty(Truck.Racks);

            SemiFunc.InArena = false;
            UnityEngine.Object.Destroy(Truck.Anchor.gameObject);
            var healer = new GameObject("Truck Healer").AddComponent<TruckHealer>().transform;
            healer.localPosition = new Vector3(10f, 0f, 5f);
            healer.localRotation = Quaternion.Euler(0f, 90f, 0f);
            SemiFunc.OnLevelGenDone();
            // With the spawn point gone, the racks are parented under the healer, and its child
            // count is checked.
            Assert.Equal(8, healer.childCount);
            AssertNear(healer.TransformPoint(new Vector3(4.2f, -1.12f, 2.1f)), healer.GetChild(0).position);

            UnityEngine.Object.Destroy(healer.gameObject);
            SemiFunc.OnLevelGenDone();
            // With neither anchor present, nothing with a mesh is built.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<MeshFilter>());
        }

        [Fact]
        public void ObjLoader_MirrorsFansAndSplitsByMaterial_AndSharesOneCachedMesh()
        {
            Truck.Start();
            var filters = UnityEngine.Object.FindObjectsOfType<MeshFilter>();
            var mesh = filters[0].sharedMesh;
            // Every rack refers to the same mesh object rather than a copy of it.
            Assert.All(filters, f => Assert.Same(mesh, f.sharedMesh));
            AssertNear(new Vector3(1f, 0.3f, 0f), mesh.vertices[0]);
            // The quad fans from vertex 0 with each triangle's winding reversed, 0-2-1 rather than
            // 0-1-2.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, mesh.GetTriangles(0));
            Assert.Equal(new[] { 4, 6, 5, 4, 7, 6 }, mesh.GetTriangles(1));
            var materials = filters[0].GetComponent<MeshRenderer>().sharedMaterials;
            Assert.Equal(new[] { "Gunmetal_Pegboard", "Steel_Frame" }, materials.Select(m => m.name));
            // The pegboard has a hole at the centre of each 16 px cell; Kd is baked in, so the colour is white.
            var hole = ((Texture2D)materials[0].mainTexture).GetPixel(7, 7);
            Assert.Equal(0.03f, hole.r, 3);
            Assert.Equal(1f, materials[1].GetColor("_Color").g);

            // A destroyed mesh is built again.
            UnityEngine.Object.Destroy(mesh);
            SemiFunc.OnLevelGenDone();
            // Unity's overloaded == reports a destroyed mesh as null, so this shows a new mesh was
            // assigned.
            Assert.False(Truck.Racks.First().GetComponent<MeshFilter>().sharedMesh == null);

            // Without an MTL a five-cornered face still fans into three triangles, with a plain material.
            var parse = typeof(ObjModelLoader).GetMethod("ParseObj", BindingFlags.NonPublic | BindingFlags.Static);
            // An empty material dictionary stands for a model without an MTL file.
            var pentagon = (GameObject)parse.Invoke(null, new object[] { "p", "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0.5 2 0\nv 0 1 0\nusemtl None\nf 1 2 3 4 5\n", new Dictionary<string, Material>() });
            // Five corners fan into five minus two, three triangles, all from vertex 0 and
            // reversed.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2, 0, 4, 3 }, pentagon.GetComponent<MeshFilter>().sharedMesh.GetTriangles(0));
            Assert.Null(pentagon.GetComponent<MeshRenderer>().sharedMaterials.Single().mainTexture);
        }
    }
}
