/*
 * Keeps a set of wall racks attached to a truck anchor transform and uses their slots to hold
 * items in fixed poses. SpawnLayoutAndOrganize clears any previous state and reads rack placements
 * from a JSON file in the BepInEx config folder, or builds a default layout. It spawns one bay per
 * placement, each with a fixed set of slots, and on the host it packs nearby classified items into
 * free slots after a short delay. Each frame, Update handles the layout hotkeys, keeps racked
 * items held and drops grabbed or destroyed ones from their slots, and periodically snaps dropped
 * items back into a matching slot; non-host clients only hide battery visuals by position. The
 * static entry points route to the single instance set in Awake, and each spawn, move, rotate or
 * remove hotkey writes the layout back to the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TruckArmory
{
    /// <summary>
    /// Truck wall rack system: players place, move, rotate and remove racks with
    /// hotkeys, and the layout is saved to a JSON file. Truck items are loaded into
    /// free rack slots by category, and dropped items can optionally snap back
    /// into a nearby compatible slot.
    /// </summary>
    internal class ArmoryManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here; while it is null the
        /// static entry points do nothing.
        /// </summary>
        private static ArmoryManager _instance;

        /// <summary>
        /// Bays in spawn order; every slot search walks this list and each bay's slot list in
        /// order, so the earlier bays fill first.
        /// </summary>
        private readonly List<RackBay> _bays = new List<RackBay>();
        /// <summary>
        /// Anchor-local space for all rack placements; null means no level is set up, which makes
        /// Update, organizing and the placement raycast return early.
        /// </summary>
        private Transform _anchorTransform;
        /// <summary>
        /// Accumulates frame time so the host snap scan runs at most every 0.25 seconds.
        /// </summary>
        private float _snapScanTimer;
        /// <summary>
        /// Same throttle for the client-side battery visual pass.
        /// </summary>
        private float _clientBatteryTimer;

        // Brief grace period after an item is released so its release transition
        // doesn't immediately get snapped back by the early-return guard.
        private readonly Dictionary<PhysGrabObject, float> _recentlyReleased = new Dictionary<PhysGrabObject, float>();

        // Dev-mode arsenal test items
        private readonly List<GameObject> _devSpawnedItems = new List<GameObject>();

        // Items whose battery visual was hidden locally on a client
        private readonly HashSet<PhysGrabObject> _clientHiddenBatteries = new HashSet<PhysGrabObject>();

        /// <summary>
        /// The file is overwritten whole on each save, and a missing file simply yields the default
        /// layout.
        /// </summary>
        private static string LayoutFilePath => Path.Combine(BepInEx.Paths.ConfigPath, "truck_armory_layout.json");

        /// <summary>
        /// The most recently awakened component becomes the target of the static calls.
        /// </summary>
        private void Awake() => _instance = this;
        private void OnDestroy()
        {
            // Cleanup runs before the instance reference is dropped, so racked items are released
            // and rack objects destroyed while this component still tracks them.
            CleanupInternal();
            if (_instance == this) _instance = null;
        }

        public static bool IsAllowedScene()
        {
            // Any exception from the arena check is treated as an allowed scene, so racks still
            // spawn when the check cannot be made.
            try { return !SemiFunc.RunIsArena(); }
            catch { return true; }
        }

        public static void OnLevelReady() => _instance?.SpawnLayoutAndOrganize();
        public static void Cleanup() => _instance?.CleanupInternal();
        public static void ReleaseAllForOutro() => _instance?.ReleaseAllItemsInternal();

        /// <summary>
        /// Key used to match items to slots: the item definition's display name when it is set,
        /// else the definition asset name, else the GameObject name. Items with equal keys are what
        /// CanAccept is asked about when stacking and snapping.
        /// </summary>
        private static string GetItemKey(ItemAttributes attrs)
        {
            if (attrs.item != null && !string.IsNullOrEmpty(attrs.item.itemName)) return attrs.item.itemName;
            if (attrs.item != null) return attrs.item.name;
            return attrs.gameObject.name;
        }

        /// <summary>
        /// Unlike CleanupInternal, this leaves the bays, their GameObjects and the anchor in place
        /// and only empties the slots.
        /// </summary>
        private void ReleaseAllItemsInternal()
        {
            // Unfreeze every racked item and empty all slots.
            foreach (var slot in AllSlots())
            {
                foreach (var pgo in slot.Stack)
                {
                    if (pgo != null)
                    {
                        // Physics overrides are only issued where this instance owns rack state;
                        // battery visuals are restored on every peer.
                        if (SemiFunc.IsMasterClientOrSingleplayer()) pgo.OverrideKinematic(0f);
                        SetBatteryVisualVisible(pgo, true);
                    }
                }
                slot.Stack.Clear();
                slot.ItemKey = null;
            }
        }

        /// <summary>
        /// Returns the manager to its pre-level state. It stops a pending delayed organize,
        /// releases racked items, restores client-hidden batteries, destroys rack and dev test
        /// objects, and clears all collections. The slot stacks themselves are not emptied because
        /// their bays are dropped with _bays.
        /// </summary>
        private void CleanupInternal()
        {
            // Cancels DelayedOrganizeCoroutine so it cannot run after the bays it would fill are
            // gone.
            StopAllCoroutines();
            foreach (var slot in AllSlots())
            {
                foreach (var pgo in slot.Stack)
                {
                    if (pgo != null)
                    {
                        if (SemiFunc.IsMasterClientOrSingleplayer()) pgo.OverrideKinematic(0f);
                        SetBatteryVisualVisible(pgo, true);
                    }
                }
            }
            // Clients track hidden batteries separately from slot stacks, so these must be
            // restored on their own.
            foreach (var pgo in _clientHiddenBatteries)
            {
                if (pgo != null) SetBatteryVisualVisible(pgo, true);
            }
            _clientHiddenBatteries.Clear();

            foreach (var bay in _bays)
            {
                if (bay.Go != null) Destroy(bay.Go);
            }

            // Remove dev-spawned test items
            foreach (var go in _devSpawnedItems)
            {
                if (go != null) Destroy(go);
            }
            _devSpawnedItems.Clear();

            _bays.Clear();
            _recentlyReleased.Clear();
            _anchorTransform = null;
        }

        // ------------------------------------------------------------------
        // Layout persistence
        // ------------------------------------------------------------------
        private RackLayoutFile LoadLayout()
        {
            try
            {
                if (File.Exists(LayoutFilePath))
                {
                    string json = File.ReadAllText(LayoutFilePath);
                    var parsed = JsonUtility.FromJson<RackLayoutFile>(json);
                    // The text check requires the file to literally contain a Racks key;
                    // otherwise, or on any read or parse exception, the default layout below is
                    // used. A present but empty Racks array is accepted and spawns no racks.
                    if (parsed != null && parsed.Racks != null && json.Contains("\"Racks\""))
                    {
                        return parsed;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Failed to load layout file: " + e.Message);
            }

            // Default: two columns at two heights, mirrored on both truck walls
            // (z=2.10 uses rotY=180, z=-2.10 uses rotY=0).
            var layout = new RackLayoutFile();
            // Two columns by two heights by two walls gives 8 default racks; for example x=4.20,
            // y=-1.12 yields a rack at z=2.10 with rotY 180 and its mirror at z=-2.10 with rotY 0.
            float[] cols = { 4.20f, 6.48f };
            float[] heights = { -1.12f, 0.08f };
            foreach (float x in cols)
            {
                foreach (float y in heights)
                {
                    layout.Racks.Add(new RackPlacementData { x = x, y = y, z = 2.10f, rotY = 180f, scale = 1f });
                    layout.Racks.Add(new RackPlacementData { x = x, y = y, z = -2.10f, rotY = 0f, scale = 1f });
                }
            }
            return layout;
        }

        /// <summary>
        /// Serializes each bay's Data object as it stands, so the hotkey handlers' edits to
        /// bay.Data are what gets written. A failure is only logged; the racks in the scene stay as
        /// they are.
        /// </summary>
        private void SaveLayout()
        {
            try
            {
                var file = new RackLayoutFile();
                foreach (var b in _bays) file.Racks.Add(b.Data);
                File.WriteAllText(LayoutFilePath, JsonUtility.ToJson(file, true));
                Plugin.Log.LogInfo($"[Layout] Saved {file.Racks.Count} rack(s) to {LayoutFilePath}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Failed to save layout file: " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // Rack spawning
        // ------------------------------------------------------------------
        private void SpawnLayoutAndOrganize()
        {
            // Starting from a clean state keeps repeated level-ready calls from stacking duplicate
            // racks.
            CleanupInternal();
            if (!Plugin.EnableMod.Value || !IsAllowedScene()) return;

            // Prefers the safety spawn point and falls back to the healer; with neither, no racks
            // spawn and _anchorTransform stays null, which disables Update.
            Transform anchor = TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform
                             : TruckHealer.instance != null ? TruckHealer.instance.transform : null;
            if (anchor == null) return;
            _anchorTransform = anchor;

            foreach (var data in LoadLayout().Racks)
            {
                SpawnBay(data);
            }

            Plugin.Log.LogInfo($"Spawned {_bays.Count} TruckArmory rack(s) anchored to '{anchor.name}'.");

            // Only the host or singleplayer moves items, and never in the shop run.
            if (Plugin.AutoOrganizeOnStart.Value && SemiFunc.IsMasterClientOrSingleplayer() && !SemiFunc.RunIsShop())
                StartCoroutine(DelayedOrganizeCoroutine());
        }

        private RackBay SpawnBay(RackPlacementData data)
        {
            // Numbered from the current count, e.g. with 8 bays the next is TruckArmoryBay_9.
            string bayName = $"TruckArmoryBay_{_bays.Count + 1}";
            GameObject go;
            if (!Plugin.ShowRackModel.Value)
            {
                go = new GameObject(bayName);
            }
            else
            {
                // When the embedded loader returns null, an empty GameObject stands in so the bay
                // and its slots still exist without a visible model.
                go = ObjModelLoader.LoadEmbeddedRack(bayName) ?? new GameObject(bayName);
            }
            // worldPositionStays is false, so the placement values are interpreted in anchor-local
            // space.
            go.transform.SetParent(_anchorTransform, false);
            ApplyBayTransform(go.transform, data);
            
            var bay = new RackBay { Go = go, Data = data };
            BuildSlotsForBay(bay);
            _bays.Add(bay);
            return bay;
        }

        private static void ApplyBayTransform(Transform t, RackPlacementData d)
        {
            t.localPosition = new Vector3(d.x, d.y, d.z);
            t.localRotation = Quaternion.Euler(0f, d.rotY, 0f);
            // Scales at or below 0.01, including an unset zero, become 1, and the result is
            // clamped to 0.4–2; for example 0 gives 1, 3 gives 2 and 0.2 gives 0.4.
            t.localScale = Vector3.one * Mathf.Clamp(d.scale <= 0.01f ? 1f : d.scale, 0.4f, 2f);
        }

        /// <summary>
        /// Each bay gets 3 weapon, 6 tech and 7 shelf slots, 16 in all, defined in bay-local space
        /// so they follow the bay when it moves. They are added in that category order, which is
        /// the order FindSlotForItem scans within a bay.
        /// </summary>
        private static void BuildSlotsForBay(RackBay bay)
        {
            Transform bt = bay.Go.transform;

            // Weapon hooks: exactly three slots per armory rack
            foreach (float y in new[] { 1.04f, 0.84f, 0.64f })
                bay.Slots.Add(new RackSlot { Category = RackCategory.Weapon, BayTransform = bt, LocalPos = new Vector3(0.54f, y, 0.14f), LocalRot = Quaternion.Euler(0,90,0) });

            // Tech hooks: two rows of three slots per armory rack
            float[] centerCols = { -0.24f, -0.56f, -0.88f };
            foreach (float y in new[] { 0.96f, 0.64f })
                foreach (float x in centerCols)
                    bay.Slots.Add(new RackSlot { Category = RackCategory.Tech, BayTransform = bt, LocalPos = new Vector3(x, y, 0.14f), LocalRot = Quaternion.identity });

            // Storage shelves
            for (int i = 0; i < 7; i++)
            {
                // Spreads seven shelf positions evenly from x=0.88 to -0.88 in steps of about
                // 0.293; for example i=3 gives x=0.
                float x = Mathf.Lerp(0.88f, -0.88f, i / 6f);
                bay.Slots.Add(new RackSlot { Category = RackCategory.Shelf, BayTransform = bt, LocalPos = new Vector3(x, 0.42f, 0.16f), LocalRot = Quaternion.identity });
            }
        }

        // ------------------------------------------------------------------
        // Classification + packing
        // ------------------------------------------------------------------
        private IEnumerator DelayedOrganizeCoroutine()
        {
            // Organizing waits 1.2 seconds after spawning; CleanupInternal's StopAllCoroutines
            // cancels it if the level is torn down first.
            yield return new WaitForSeconds(1.2f);
            OrganizeTruckItems();
        }

        private static bool IsRackableVolume(Item item)
        {
            // Compares the enum's underlying integer, so only these four values pass and every
            // other volume makes the item unrackable.
            int v = (int)item.itemVolume;
            // Only rack the known cargo volume values.
            return v == 0 || v == 1 || v == 4 || v == 7;
        }

        private static RackCategory ClassifyItem(ItemAttributes attrs)
        {
            // Null-safe entry for scene items; the definition-level check does the real work.
            if (attrs == null || attrs.item == null) return RackCategory.None;
            return ClassifyItemDef(attrs.item);
        }

        private static RackCategory ClassifyItemDef(Item item)
        {
            // The volume filter runs before the type switch, so even a weapon type is rejected
            // when its volume is not rackable.
            if (item == null || !IsRackableVolume(item)) return RackCategory.None;
            switch (item.itemType)
            {
                case SemiFunc.itemType.melee:
                case SemiFunc.itemType.gun:
                    return RackCategory.Weapon;

                case SemiFunc.itemType.drone:
                case SemiFunc.itemType.orb:
                case SemiFunc.itemType.tracker:
                case SemiFunc.itemType.tool:
                    return RackCategory.Tech;

                case SemiFunc.itemType.power_crystal:
                case SemiFunc.itemType.grenade:
                case SemiFunc.itemType.healthPack:
                case SemiFunc.itemType.mine:
                    return RackCategory.Shelf;

                default:
                    // Catch custom/unknown types gracefully.
                    if (item.itemType.ToString().ToLowerInvariant().Contains("launcher")) return RackCategory.Weapon;
                    // Any remaining type stays off the racks.
                    return RackCategory.None;
            }
        }

        /// <summary>
        /// Yields lazily, bay by bay; each caller walks every slot again, so IsAlreadyRacked costs
        /// one full pass per item checked.
        /// </summary>
        private IEnumerable<RackSlot> AllSlots()
        {
            foreach (var bay in _bays)
                foreach (var slot in bay.Slots)
                    yield return slot;
        }

        // ------------------------------------------------------------------
        // Organizer
        // ------------------------------------------------------------------
        private void OrganizeTruckItems()
        {
            // Nothing is organized without racks, on a non-host client, or in the shop run; the
            // hotkey path relies on these same guards.
            if (_anchorTransform == null || _bays.Count == 0) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (SemiFunc.RunIsShop()) return;

            int packed = 0;
            // Scans every ItemAttributes in the scene; the 9.5 unit radius below limits packing to
            // items near the anchor.
            var allItems = UnityEngine.Object.FindObjectsOfType<ItemAttributes>();

            foreach (ItemAttributes attrs in allItems)
            {
                if (attrs == null) continue;
                RackCategory category = ClassifyItem(attrs);
                if (category == RackCategory.None) continue;

                PhysGrabObject pgo = attrs.GetComponent<PhysGrabObject>();
                // Grabbed items are left alone, and items already on a rack are skipped so
                // organizing again does not shuffle them.
                if (pgo == null || pgo.grabbed || IsAlreadyRacked(pgo)) continue;
                if (Vector3.Distance(pgo.transform.position, _anchorTransform.position) > 9.5f) continue;

                string key = GetItemKey(attrs);
                // The returned slot may be of a different category than the item, or an occupied
                // slot when duplicates stack.
                RackSlot slot = FindSlotForItem(category, key);

                if (slot != null)
                {
                    // No sound for bulk packing, unlike snap-back.
                    RackItemIntoSlot(pgo, key, slot, false);
                    packed++;
                }
            }

            if (packed > 0)
                Plugin.Log.LogInfo($"Organized {packed} truck items across {_bays.Count} rack(s).");
        }

        private bool IsAlreadyRacked(PhysGrabObject pgo)
        {
            foreach (var slot in AllSlots())
            {
                if (slot.Stack.Contains(pgo)) return true;
            }
            return false;
        }

        /// <summary>
        /// Three passes in priority order: an empty slot of the preferred category, then any empty
        /// slot, then, if stacking is enabled, an occupied slot that CanAccept the key. For
        /// example, once every weapon hook in every bay is full, the next gun takes the first empty
        /// slot of any category rather than joining a gun stack.
        /// </summary>
        private RackSlot FindSlotForItem(RackCategory preferred, string key)
        {
            // Prefer an empty slot of the item's own category
            foreach (var s in AllSlots())
            {
                if (s.IsEmpty && s.Category == preferred) return s;
            }

            // Fall back to any free slot
            foreach (var s in AllSlots())
            {
                if (s.IsEmpty) return s;
            }

            // Optionally pile duplicates onto an existing slot of the same type
            if (Plugin.StackDuplicates.Value)
            {
                foreach (var s in AllSlots())
                {
                    if (!s.IsEmpty && s.CanAccept(key)) return s;
                }
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Battery container visuals
        // ------------------------------------------------------------------
        private static void SetBatteryVisualVisible(PhysGrabObject pgo, bool visible)
        {
            // includeInactive is true so an already hidden visual can still be found and re-shown;
            // SetActive is only called when the state actually changes.
            var viz = pgo.GetComponentInChildren<BatteryVisualLogic>(true);
            if (viz != null && viz.gameObject.activeSelf != visible)
                viz.gameObject.SetActive(visible);
        }

        // Melee items are turned 90 degrees around the bay's Z axis; everything
        // else uses the slot's world rotation.
        private static Quaternion GetItemWorldRot(RackSlot slot, PhysGrabObject pgo)
        {
            ItemAttributes attrs = pgo.GetComponent<ItemAttributes>();
            if (attrs != null && attrs.item != null && attrs.item.itemType == SemiFunc.itemType.melee)
                return slot.BayTransform.rotation * Quaternion.Euler(0f, 0f, 90f);
            return slot.GetSlotWorldRot();
        }

        /// <summary>
        /// The first item claims the slot's key, and each later item lands at index Stack.Count, so
        /// the third item uses GetSlotWorldPos(2). The item is teleported and then held with
        /// OverrideKinematic(0.25f), which Update reissues every frame while the item stays racked.
        /// </summary>
        private void RackItemIntoSlot(PhysGrabObject pgo, string key, RackSlot slot, bool playSound)
        {
            if (slot.IsEmpty)
            {
                slot.ItemKey = key;
            }

            int position = slot.Stack.Count;
            slot.Stack.Add(pgo);

            Vector3 worldPos = slot.GetSlotWorldPos(position);
            pgo.Teleport(worldPos, GetItemWorldRot(slot, pgo));
            pgo.OverrideKinematic(0.25f);

            // The battery visual is hidden only when the config asks for it, and it is restored
            // whenever the item leaves the rack.
            SetBatteryVisualVisible(pgo, !Plugin.HideBatteryWhileRacked.Value);

            if (playSound)
                MenuManager.instance?.soundTick?.Play(worldPos, 1f, 1f, 1f, 1f);
        }

        // ------------------------------------------------------------------
        // Update: hotkeys + snap-back + parent lifecycle
        // ------------------------------------------------------------------
        private void Update()
        {
            // Nothing runs before a level has an anchor or while the mod is disabled.
            if (_anchorTransform == null || !Plugin.EnableMod.Value) return;
            // Falls back to Camera.main when the game director or its camera is not available.
            Camera mainCam = GameDirector.instance?.MainCamera ?? Camera.main;

            if (Plugin.EnableLayoutHotkeys.Value && mainCam != null)
            {
                // In this else-if chain only one action runs per frame, and earlier keys win when
                // several are pressed together. A key bound to None is disabled, while the dev
                // arsenal key is fixed and only reachable when layout hotkeys are on.
                if (Plugin.SpawnRackKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.SpawnRackKey.Value)) SpawnRackAtCrosshair(mainCam);
                else if (Plugin.MoveNearestKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.MoveNearestKey.Value)) MoveNearestRackToCrosshair(mainCam);
                else if (Plugin.RotateNearestKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.RotateNearestKey.Value)) RotateNearestRack(mainCam);
                else if (Plugin.RemoveNearestKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.RemoveNearestKey.Value)) RemoveNearestRack(mainCam);
                else if (Plugin.ReorganizeNowKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.ReorganizeNowKey.Value)) OrganizeTruckItems();
                else if (Input.GetKeyDown(KeyCode.F11)) SpawnTestArsenal();
            }

            // Non-host clients stop here: they never touch stacks, grace timers or snapping, and
            // only refresh battery visuals every 0.25 seconds.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                _clientBatteryTimer += Time.deltaTime;
                if (_clientBatteryTimer >= 0.25f)
                {
                    _clientBatteryTimer = 0f;
                    SyncClientBatteryVisuals(mainCam);
                }
                return;
            }

            // Count down grace timers
            if (_recentlyReleased.Count > 0)
            {
                // Keys are copied first because the dictionary is changed inside the loop.
                var keys = new List<PhysGrabObject>(_recentlyReleased.Keys);
                foreach (var k in keys)
                {
                    if (k == null) { _recentlyReleased.Remove(k); continue; }
                    _recentlyReleased[k] -= Time.deltaTime;
                    // A released item stays ineligible for snap-back for 1.5 seconds of host frame
                    // time.
                    if (_recentlyReleased[k] <= 0f) _recentlyReleased.Remove(k);
                }
            }

            // Sync rack freeze state + battery visuals; drop grabbed/destroyed.
            foreach (var slot in AllSlots())
            {
                // Iterating backwards keeps RemoveAt from skipping the element that shifts into
                // the removed index.
                for (int i = slot.Stack.Count - 1; i >= 0; i--)
                {
                    var pgo = slot.Stack[i];
                    // Destroyed or deactivated items are dropped without any physics reset.
                    if (pgo == null || !pgo.gameObject.activeInHierarchy)
                    {
                        slot.Stack.RemoveAt(i);
                        continue;
                    }
                    // Grabbing an item takes it off the rack: it is released, its battery is
                    // shown, and it gets the snap-back grace period.
                    if (pgo.grabbed)
                    {
                        slot.Stack.RemoveAt(i);
                        pgo.OverrideKinematic(0f);
                        SetBatteryVisualVisible(pgo, true);
                        _recentlyReleased[pgo] = 1.5f;
                        continue;
                    }

                    // Reasserted every frame with the same value used when racking, so racked
                    // items keep being held.
                    pgo.OverrideKinematic(0.25f);
                    SetBatteryVisualVisible(pgo, !Plugin.HideBatteryWhileRacked.Value);
                }

                // Clearing the key once a slot empties lets any item claim it next.
                if (slot.IsEmpty) slot.ItemKey = null;
            }

            // Re-snap items dropped near their matching slot.
            // Skipped in the shop run and when no player is close to the truck so
            // the FindObjectsOfType scan stays off the hot path mid-raid.
            if (Plugin.EnableReturnToRack.Value && !SemiFunc.RunIsShop() && IsAnyPlayerNearTruck())
            {
                // The timer only advances while the condition holds, so a paused scan resumes from
                // its previous count.
                _snapScanTimer += Time.deltaTime;
                if (_snapScanTimer >= 0.25f)
                {
                    _snapScanTimer = 0f;
                    TrySnapNearbyItems();
                }
            }
        }

        /// <summary>
        /// Returns true if any player is within 12 units of the anchor, and also when no player
        /// list is available yet.
        /// </summary>
        private bool IsAnyPlayerNearTruck()
        {
            if (_anchorTransform == null) return false;
            var players = GameDirector.instance?.PlayerList;
            if (players == null || players.Count == 0) return true; // no data yet, be safe
            foreach (var pa in players)
            {
                if (pa != null && Vector3.Distance(pa.transform.position, _anchorTransform.position) <= 12f)
                    return true;
            }
            return false;
        }

        // Clients don't run rack state, so items sitting in a rack slot get their
        // battery container hidden locally based on their position.
        private void SyncClientBatteryVisuals(Camera mainCam)
        {
            // When hiding is off or there is no anchor, every battery this client hid is restored
            // and tracking is reset.
            if (_anchorTransform == null || !Plugin.HideBatteryWhileRacked.Value)
            {
                foreach (var pgo in _clientHiddenBatteries)
                    if (pgo != null) SetBatteryVisualVisible(pgo, true);
                _clientHiddenBatteries.Clear();
                return;
            }

            // Skip when the camera is far from the truck.
            if (mainCam != null && Vector3.Distance(mainCam.transform.position, _anchorTransform.position) > 12f) return;

            // Rebuilt on each pass; anything hidden last time but not found now gets its visual
            // restored below.
            var current = new HashSet<PhysGrabObject>();
            var items = UnityEngine.Object.FindObjectsOfType<ItemAttributes>();
            foreach (ItemAttributes attrs in items)
            {
                if (attrs == null) continue;
                if (ClassifyItem(attrs) == RackCategory.None) continue;
                PhysGrabObject pgo = attrs.GetComponent<PhysGrabObject>();
                if (pgo == null || pgo.grabbed || !pgo.gameObject.activeInHierarchy) continue;
                // Only each slot's index-0 pose is tested, within 0.38 units; the first slot in
                // range hides the visual and ends the search for that item.
                foreach (var slot in AllSlots())
                {
                    // Match on the item's actual physical position against the slot world
                    // positions rather than on slot occupancy.
                    if (Vector3.Distance(pgo.transform.position, slot.GetSlotWorldPos(0)) > 0.38f) continue;
                    SetBatteryVisualVisible(pgo, false);
                    current.Add(pgo);
                    _clientHiddenBatteries.Add(pgo);
                    break;
                }
            }

            // Collected first because a HashSet cannot be changed while it is being enumerated.
            var gone = new List<PhysGrabObject>();
            foreach (var pgo in _clientHiddenBatteries)
            {
                if (pgo == null || !current.Contains(pgo)) gone.Add(pgo);
            }
            foreach (var pgo in gone)
            {
                if (pgo != null) SetBatteryVisualVisible(pgo, true);
                _clientHiddenBatteries.Remove(pgo);
            }
        }

        /// <summary>
        /// For each free classified item outside its grace period, picks the accepting slot whose
        /// next stack position is closest and strictly within ReturnSnapDistance. For example, with
        /// a snap distance of 0.5 and slots 0.4 and 0.3 away, the 0.3 slot wins; an item exactly
        /// 0.5 away is not snapped.
        /// </summary>
        private void TrySnapNearbyItems()
        {
            float snapDist = Plugin.ReturnSnapDistance.Value;
            var items = UnityEngine.Object.FindObjectsOfType<ItemAttributes>();
            foreach (ItemAttributes attrs in items)
            {
                if (attrs == null) continue;
                if (ClassifyItem(attrs) == RackCategory.None) continue;

                PhysGrabObject pgo = attrs.GetComponent<PhysGrabObject>();
                if (pgo == null || pgo.grabbed || IsAlreadyRacked(pgo) || _recentlyReleased.ContainsKey(pgo)) continue;

                string key = GetItemKey(attrs);
                RackSlot nearest = null;
                float best = snapDist;
                foreach (var slot in AllSlots())
                {
                    if (!slot.CanAccept(key)) continue;
                    // Distance is measured to where the item would actually land on that slot's
                    // stack, not to the slot's base pose.
                    float stackDist = Vector3.Distance(pgo.transform.position, slot.GetSlotWorldPos(slot.Stack.Count));
                    if (stackDist < best) { best = stackDist; nearest = slot; }
                }

                if (nearest != null)
                {
                    // Snap-back plays a tick at the landing pose, unlike bulk organizing.
                    RackItemIntoSlot(pgo, key, nearest, true);
                }
            }
        }

        // ------------------------------------------------------------------
        // Placement raycast: world -> truck-local
        // ------------------------------------------------------------------
        // Takes the nearest hit that belongs neither to the local player nor to an
        // existing rack. The yaw turns the rack to face the camera, relative to the
        // truck anchor.
        private bool RaycastTruckSurface(Camera mainCam, out Vector3 localPos, out float localYaw)
        {
            localPos = Vector3.zero; localYaw = 0f;
            if (_anchorTransform == null) return false;

            // Casts 8 units on all layers and ignores triggers; RaycastAll does not return hits in
            // a guaranteed order, so sorting by distance makes the first accepted hit the nearest
            // one.
            RaycastHit[] hits = Physics.RaycastAll(mainCam.transform.position, mainCam.transform.forward, 8f, -1, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (first, second) => first.distance.CompareTo(second.distance));

            foreach (var hit in hits)
            {
                if (hit.collider == null) continue;

                // Ignore the local player's own colliders
                if (PlayerAvatar.instance != null && hit.collider.transform.IsChildOf(PlayerAvatar.instance.transform)) continue;

                // Ignore existing racks
                bool isRack = false;
                foreach (var bay in _bays)
                {
                    if (bay.Go != null && hit.collider.transform.IsChildOf(bay.Go.transform))
                    {
                        isRack = true;
                        break;
                    }
                }
                if (isRack) continue;

                // The hit point is converted into anchor-local space, the same space used by the
                // layout file.
                localPos = _anchorTransform.InverseTransformPoint(hit.point);

                Vector3 toCam = mainCam.transform.position - hit.point;
                toCam.y = 0f;
                // The camera direction is flattened to the horizontal plane; when the camera is
                // almost straight above the hit, the yaw falls back to 0.
                float camYaw = toCam.sqrMagnitude > 0.001f ? Quaternion.LookRotation(toCam.normalized, Vector3.up).eulerAngles.y : 0f;
                // DeltaAngle gives the signed difference in the -180 to 180 range; for example an
                // anchor yaw of 90 and a camera yaw of 270 give 180.
                localYaw = Mathf.DeltaAngle(_anchorTransform.eulerAngles.y, camYaw);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Measures from the given point to each bay's origin and keeps only distances strictly
        /// below maxDist; it returns null if none qualify.
        /// </summary>
        private RackBay FindNearestBay(Vector3 worldPos, float maxDist = 4.5f)
        {
            RackBay best = null; float bestD = maxDist;
            foreach (var b in _bays)
            {
                if (b.Go == null) continue;
                float d = Vector3.Distance(worldPos, b.Go.transform.position);
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// Re-teleports every held item to its slot's recomputed pose after the bay moves or turns.
        /// It is skipped on clients, and grabbed items are left where they are.
        /// </summary>
        private void SyncBayItems(RackBay bay)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            foreach (var slot in bay.Slots)
            {
                for (int i = 0; i < slot.Stack.Count; i++)
                {
                    var pgo = slot.Stack[i];
                    if (pgo != null && !pgo.grabbed)
                        pgo.Teleport(slot.GetSlotWorldPos(i), GetItemWorldRot(slot, pgo));
                }
            }
        }

        // F8: spawns a new rack where the player is aiming, facing the player,
        // and saves the layout immediately.
        private void SpawnRackAtCrosshair(Camera mainCam)
        {
            if (!RaycastTruckSurface(mainCam, out Vector3 localPos, out float localYaw))
            {
                return;
            }

            // Position is rounded to 4 decimals and yaw to 1 decimal, so the saved file stays
            // compact; the new rack uses the configured default scale.
            var data = new RackPlacementData
            {
                x = (float)Math.Round(localPos.x, 4),
                y = (float)Math.Round(localPos.y, 4),
                z = (float)Math.Round(localPos.z, 4),
                rotY = (float)Math.Round(localYaw, 1),
                scale = Plugin.DefaultRackScale.Value
            };

            var bay = SpawnBay(data);
            // Saved right away, so the new rack survives into the next level.
            SaveLayout();
            MenuManager.instance?.soundConfirm?.Play(bay.Go.transform.position, 1f, 1f, 1f, 1f);
            Plugin.Log.LogInfo($"[F8 SPAWN] Rack #{_bays.Count} at ({data.x}, {data.y}, {data.z}) rotY={data.rotY}");
        }

        // F7: moves the rack nearest the camera to where the player is aiming
        // (position + rotation facing the player).
        private void MoveNearestRackToCrosshair(Camera mainCam)
        {
            // Searches a 6 unit radius around the camera, wider than the 4.5 used by removal.
            var bay = FindNearestBay(mainCam.transform.position, 6f);
            if (bay == null) return;
            if (!RaycastTruckSurface(mainCam, out Vector3 localPos, out float localYaw)) return;

            bay.Data.x = (float)Math.Round(localPos.x, 4);
            bay.Data.y = (float)Math.Round(localPos.y, 4);
            bay.Data.z = (float)Math.Round(localPos.z, 4);
            bay.Data.rotY = (float)Math.Round(localYaw, 1);
            // The transform is applied before SyncBayItems, because the slot poses are read from
            // the bay's updated transform.
            ApplyBayTransform(bay.Go.transform, bay.Data);
            SyncBayItems(bay);
            SaveLayout();
            MenuManager.instance?.soundTick?.Play(bay.Go.transform.position, 1f, 1f, 1f, 1f);
            Plugin.Log.LogInfo($"[F7 MOVE] Moved rack to ({bay.Data.x}, {bay.Data.y}, {bay.Data.z}) rotY={bay.Data.rotY}");
        }

        // F9: turn the nearest rack by +15deg (Shift: -15deg, Ctrl: snap to 90deg).
        private void RotateNearestRack(Camera mainCam)
        {
            var bay = FindNearestBay(mainCam.transform.position, 6f);
            if (bay == null) return;

            // Ctrl rounds to the nearest multiple of 90: 100 becomes 90 and 140 becomes 180. The
            // value is not wrapped, so repeated +15 steps can exceed 360, which Quaternion.Euler
            // accepts.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                bay.Data.rotY = Mathf.Round(bay.Data.rotY / 90f) * 90f;
            else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                bay.Data.rotY = (float)Math.Round(bay.Data.rotY - 15f, 1); // Shift = -15 degrees
            else
                bay.Data.rotY = (float)Math.Round(bay.Data.rotY + 15f, 1); // Default = +15 degrees

            ApplyBayTransform(bay.Go.transform, bay.Data);
            SyncBayItems(bay);
            SaveLayout();
            MenuManager.instance?.soundTick?.Play(bay.Go.transform.position, 1f, 1f, 1f, 1f);
            Plugin.Log.LogInfo($"[F9 ROTATE] rotY={bay.Data.rotY}");
        }

        // F11: Spawns test arsenal items into the rack slots for visual testing;
        // pressing again removes them.
        private void SpawnTestArsenal()
        {
            // Spawning items is host-only, like every other change to rack contents.
            if (_anchorTransform == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Clean up previously spawned test items
            _devSpawnedItems.RemoveAll(g => g == null);
            // Works as a toggle: if any test items still exist, they are destroyed and nothing new
            // is spawned.
            if (_devSpawnedItems.Count > 0)
            {
                foreach (var go in _devSpawnedItems) Destroy(go);
                _devSpawnedItems.Clear();
                Plugin.Log.LogInfo("[DEV F11] Cleared all test arsenal items.");
                return;
            }

            // Without the game's item dictionary, there is nothing to enumerate.
            if (StatsManager.instance?.itemDictionary == null) return;

            int spawned = 0;
            foreach (var item in StatsManager.instance.itemDictionary.Values)
            {
                if (item == null || item.prefab == null) continue;

                // Only pick rackable items
                RackCategory cat = ClassifyItemDef(item);
                if (cat == RackCategory.None) continue;

                // Mirrors GetItemKey's first two fallbacks at the definition level.
                string key = !string.IsNullOrEmpty(item.itemName) ? item.itemName : item.name;
                // Each item is added to its slot's stack before the next search, so later items
                // see that slot as taken.
                RackSlot targetSlot = FindSlotForItem(cat, key);
                if (targetSlot == null) continue;

                // Next free world pose in the slot
                Vector3 pos = targetSlot.GetSlotWorldPos(targetSlot.Stack.Count);
                Quaternion rot = targetSlot.GetSlotWorldRot();

                // Load item prefab
                GameObject prefab = Resources.Load<GameObject>("Items/" + item.name);
                // Prefabs are looked up by asset name under Items in Resources; definitions
                // without one are skipped, and the chosen slot stays free.
                if (prefab == null) continue;

                GameObject spawnedGo = UnityEngine.Object.Instantiate(prefab, pos, rot);
                // Tracked even without a PhysGrabObject, so the next toggle or cleanup still
                // destroys it.
                _devSpawnedItems.Add(spawnedGo);

                PhysGrabObject pgo = spawnedGo.GetComponent<PhysGrabObject>();
                if (pgo != null)
                {
                    // RackItemIntoSlot re-teleports the item to the same pose and applies the
                    // kinematic hold and battery rule.
                    RackItemIntoSlot(pgo, key, targetSlot, false);
                    spawned++;
                }
            }

            Plugin.Log.LogInfo($"[DEV F11] Spawned {spawned} small/medium test arsenal items onto the racks!");
        }

        // F10: removes the rack nearest the camera and frees any items it held.
        private void RemoveNearestRack(Camera mainCam)
        {
            // Uses a 4.5 unit radius, narrower than move and rotate, so removal needs the player
            // to stand closer.
            var bay = FindNearestBay(mainCam.transform.position, 4.5f);
            if (bay == null) return;

            // Release any items it was holding so they aren't stranded
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Items are only released on the host; their stacks are dropped along with the
                // bay, so Update no longer holds them.
                foreach (var slot in bay.Slots)
                {
                    foreach (var pgo in slot.Stack)
                    {
                        if (pgo != null)
                        {
                            pgo.OverrideKinematic(0f);
                            SetBatteryVisualVisible(pgo, true);
                        }
                    }
                }
            }

            // The position is captured before Destroy so the deny sound can still play at the
            // rack's location.
            Vector3 pos = bay.Go.transform.position;
            Destroy(bay.Go);
            // Removing the bay from the list is what drops it from the saved layout and from every
            // slot search.
            _bays.Remove(bay);
            SaveLayout();
            MenuManager.instance?.soundDeny?.Play(pos, 1f, 1f, 1f, 1f);
            Plugin.Log.LogInfo($"[F10 REMOVE] Removed rack (remaining: {_bays.Count}).");
        }
    }
}
