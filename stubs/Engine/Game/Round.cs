// Stand-in for the game's round and network classes (StartOfRound, GameNetworkManager, QuickMenuManager,
// EnemyAI, EnemyType, DoorLock): the fields the plug-in reads, set by the game stand-in.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public Camera spectateCamera;
    public bool overrideSpectateCamera;
    public bool allPlayersDead;
    public bool shipIsLeaving;
    public bool localPlayerUsingController;
    public Dictionary<ulong, int> ClientPlayerList = new();
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;

    private void Awake() => Instance = this;

    // The game changes the dead player's sound and lighting here for a watched player inside the ship,
    // which this stand-in has neither of.
    public void SetPlayerSafeInShip() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
}

public class DoorLock : NetworkBehaviour
{
}
