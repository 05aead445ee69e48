// Stand-in for the game, which can't be had here: the run and level lifecycle, the truck, the
// players, the menu sounds and the item list, as far as TruckArmory uses them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SemiFunc
{
    public enum itemType
    {
        drone,
        orb,
        cart,
        melee,
        gun,
        grenade,
        mine,
        healthPack,
        power_crystal,
        tracker,
        tool
    }

    /// <summary>
    /// Stand-in only: the run's state, which the host sets. By default single player, in a normal
    /// level.
    /// </summary>
    public static bool InArena, InShop, IsClient;

    public static bool RunIsArena() => InArena;
    public static bool RunIsShop() => InShop;
    public static bool IsMasterClientOrSingleplayer() => !IsClient;

    /// <summary>
    /// Called by the host when a level has been generated. Not inlined, so that patches run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLevelGenDone() { }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveToMainMenu() { }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public Camera MainCamera;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OutroStart() { }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    private void Awake() => instance = this;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() => instance = this;
}

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;

    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    private void Awake() => instance = this;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public Sound soundConfirm;
    public Sound soundTick;
    public Sound soundDeny;

    private void Awake() => instance = this;
}

/// <summary>
/// Nothing is heard here, so playing a sound prints which one played and where.
/// </summary>
public class Sound
{
    public string name;

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f) =>
        Console.WriteLine($"[Sound] {name} at {position}");
}
