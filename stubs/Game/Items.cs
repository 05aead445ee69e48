// Stand-in for the game, which can't be had here: its items, their attributes, grab physics and
// battery visuals, as far as TruckArmory uses them.
using System;
using UnityEngine;

public enum itemVolume
{
    small = 0,
    medium = 1,
    large = 2,
    wide = 3,
    crystal = 4,
    tall = 5,
    upgrade = 6,
    pack = 7
}

public class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public itemVolume itemVolume;
    public GameObject prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class BatteryVisualLogic : MonoBehaviour { }

public class PhysGrabObject : MonoBehaviour
{
    /// <summary>
    /// Set by the host while a player holds the item.
    /// </summary>
    public bool grabbed;

    private float _kinematicFor;

    /// <summary>
    /// Stand-in only: true while an override keeps the item out of physics.
    /// </summary>
    public bool isKinematic => _kinematicFor > 0f;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }

    /// <summary>
    /// Keeps the item kinematic for that long; 0 hands it back to physics.
    /// </summary>
    public void OverrideKinematic(float seconds) => _kinematicFor = seconds;

    private void Update() => _kinematicFor = Math.Max(0f, _kinematicFor - Time.deltaTime);
}
