// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): the members the plug-in
// reads, and the game's own spectating as a dead player sees it: the first living player is watched, left
// mouse and E switch to the next one, and the spectate camera sits behind the watched player's head.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    // The game's own distance from the watched player's head to the spectate camera.
    internal const float SpectateDistance = 1.4f;
    internal const float HeadHeight = 1.5f;

    public string playerUsername = "Player";
    public bool isPlayerDead;
    public bool isPlayerControlled = true;
    public bool isInsideFactory;
    public bool isTypingChat;
    public bool inTerminalMenu;
    public float isInGameOverAnimation;
    public Canvas usernameCanvas;
    public Transform spectateCameraPivot;
    public PlayerControllerB spectatedPlayerScript;
    public QuickMenuManager quickMenuManager;
    public Light nightVision;
    public AudioSource currentVoiceChatAudioSource;
    // Walls, floors and terrain, without players.
    private int walkableSurfacesNoPlayersMask = 1 | 1 << 8 | 1 << 11 | 1 << 25 | 1 << 28;

    // The mouse look of this player, which a dead player turns around the watched one.
    internal float lookYaw, lookPitch;

    private void Start()
    {
        InputSystem.actions.FindAction("ActivateItem").performed += ActivateItem_performed;
        InputSystem.actions.FindAction("Interact").performed += Interact_performed;
    }

    private void ActivateItem_performed(InputAction.CallbackContext context)
    {
        if (context.performed && IsOwner && isPlayerDead && !isTypingChat && !StartOfRound.Instance.overrideSpectateCamera)
            SpectateNextPlayer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Interact_performed(InputAction.CallbackContext context)
    {
        // Alive, E interacts with the world, which this stand-in has nothing of.
        if (context.performed && IsOwner && isPlayerDead && !isTypingChat)
            SpectateNextPlayer();
    }

    internal void SpectateNextPlayer()
    {
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        int at = Array.IndexOf(players, spectatedPlayerScript);
        for (int step = 1; step <= players.Length; step++)
        {
            PlayerControllerB p = players[((at < 0 ? 0 : at) + step) % players.Length];
            if (p != this && !p.isPlayerDead && p.isPlayerControlled)
            {
                spectatedPlayerScript = p;
                SetSpectatedPlayerEffects(false);
                return;
            }
        }
    }

    public void SetSpectatedPlayerEffects(bool allPlayersDead = false)
    {
        if (spectatedPlayerScript != null)
            HUDManager.Instance.spectatingPlayerText.text = "(Spectating: " + spectatedPlayerScript.playerUsername + ")";
    }

    internal void KillPlayer()
    {
        if (isPlayerDead) return;
        isPlayerDead = true;
        isPlayerControlled = false;
        SetVoiceEffects();
        StartOfRound round = StartOfRound.Instance;
        round.allPlayersDead = Array.TrueForAll(round.allPlayerScripts, p => p.isPlayerDead);
        if (IsOwner)
        {
            lookYaw = transform.eulerAngles.y;
            spectatedPlayerScript = null;
            SpectateNextPlayer();
            HUDManager.Instance.ShowSpectatorTip("TIP!: Hold [RMB] to vote for the autopilot ship to leave early.");
        }
    }

    internal void Revive()
    {
        isPlayerDead = false;
        isPlayerControlled = true;
        StartOfRound.Instance.allPlayersDead = false;
        SetVoiceEffects();
        if (!IsOwner) return;
        spectatedPlayerScript = null;
        HUDManager.Instance.spectatingPlayerText.text = "";
        HUDManager.Instance.ShowSpectatorTip("");
    }

    // The game's voice effects for this player: a dead player inside the facility keeps its reverb and echo.
    internal void SetVoiceEffects()
    {
        GameObject voice = currentVoiceChatAudioSource.gameObject;
        voice.GetComponent<AudioReverbFilter>().enabled = isPlayerDead && isInsideFactory;
        voice.GetComponent<AudioEchoFilter>().enabled = isPlayerDead && isInsideFactory;
        voice.GetComponent<AudioHighPassFilter>().enabled = false;
        voice.GetComponent<AudioLowPassFilter>().cutoffFrequency = 20000f;
    }

    // Places the spectate pivot on the watched player's head with this player's look, and the camera
    // behind it, every frame before rendering.
    private void LateUpdate()
    {
        if (!IsOwner || !isPlayerDead) return;
        if (spectatedPlayerScript == null || spectatedPlayerScript.isPlayerDead)
        {
            PlayerControllerB before = spectatedPlayerScript;
            SpectateNextPlayer();
            if (spectatedPlayerScript == before) spectatedPlayerScript = null;
        }
        if (spectatedPlayerScript == null) return;
        spectateCameraPivot.position = spectatedPlayerScript.transform.position + Vector3.up * HeadHeight;
        spectateCameraPivot.rotation = Quaternion.Euler(lookPitch, lookYaw, 0f);
        Transform cam = StartOfRound.Instance.spectateCamera.transform;
        cam.position = spectateCameraPivot.position - spectateCameraPivot.forward * SpectateDistance;
        cam.LookAt(spectateCameraPivot.position);
    }
}
