/*
 * Serializable rack placement records (position, Y rotation and scale) are collected in a list for
 * a layout file. Runtime bays pair a spawned object with its placement record and its slots. Each
 * slot stacks grabbed objects that share one item key up to a cap and places each stack entry
 * relative to its bay's transform.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TruckArmory
{
    [Serializable]
    public class RackPlacementData
    {
        public float x;
        public float y;
        public float z;
        public float rotY;
        public float scale = 1f;
    }

    [Serializable]
    public class RackLayoutFile
    {
        public List<RackPlacementData> Racks = new List<RackPlacementData>();
    }

    internal class RackSlot
    {
        public RackCategory Category;
        public Transform BayTransform;
        public Vector3 LocalPos;
        public Quaternion LocalRot;
        public readonly List<PhysGrabObject> Stack = new List<PhysGrabObject>();
        public string ItemKey;

        /// <summary>
        /// With stacking off every slot holds one item; with it on, shelf slots hold 10 and all
        /// other categories hold 6.
        /// </summary>
        public int MaxStack => !Plugin.StackDuplicates.Value ? 1 : (Category == RackCategory.Shelf ? 10 : 6);
        public bool IsEmpty => Stack.Count == 0;

        /// <summary>
        /// An empty slot takes any key; an occupied one takes only the same key, only with stacking
        /// on, and only below the cap.
        /// </summary>
        public bool CanAccept(string key) =>
            Stack.Count == 0 || (Plugin.StackDuplicates.Value && ItemKey == key && Stack.Count < MaxStack);

        public Vector3 GetSlotWorldPos(int stackIndex)
        {
            // Shelf entries rise 0.035 and move 0.025 forward per index; other entries step 0.045
            // along local z, so index 2 sits at z + 0.09.
            Vector3 offset = Category == RackCategory.Shelf
                ? new Vector3(0f, 0.035f * stackIndex, 0.025f * stackIndex)
                : new Vector3(0f, 0f, 0.045f * stackIndex);
            return BayTransform.TransformPoint(LocalPos + offset);
        }

        public Quaternion GetSlotWorldRot() => BayTransform.rotation * LocalRot;
    }

    internal class RackBay
    {
        public GameObject Go;
        public RackPlacementData Data;
        public readonly List<RackSlot> Slots = new List<RackSlot>();
    }
}
