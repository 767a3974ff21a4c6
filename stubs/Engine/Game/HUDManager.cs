// Stand-in for the game's HUD (HUDManager): the spectating texts, the spectator tip, the portraits of dead
// players, and the vote to send the ship away early, held on the ping scan key for a second.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI spectatingPlayerText;
    public TextMeshProUGUI holdButtonToEndGameEarlyText;
    public TextMeshProUGUI holdButtonToEndGameEarlyVotesText;
    public TextMeshProUGUI spectatorTipText;
    public Transform SpectateBoxesContainer;
    private Dictionary<Animator, PlayerControllerB> spectatingPlayerBoxes = new();
    private float holdButtonToEndGameEarlyHoldTime;
    private bool votedToLeaveEarly;
    internal int votesForShipToLeaveEarly;

    private InputAction PingScan => InputSystem.actions.FindAction("PingScan");

    private void Awake() => Instance = this;

    internal void ShowSpectatorTip(string tipText) => DisplaySpectatorTip(tipText);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DisplaySpectatorTip(string tipText) => spectatorTipText.text = tipText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        PlayerControllerB me = GameNetworkManager.Instance.localPlayerController;
        if (me == null) return;
        UpdateBoxes(me);
        if (!me.isPlayerDead)
        {
            holdButtonToEndGameEarlyText.text = holdButtonToEndGameEarlyVotesText.text = "";
            holdButtonToEndGameEarlyHoldTime = 0f;
            votedToLeaveEarly = false;
            return;
        }
        if (!votedToLeaveEarly)
        {
            holdButtonToEndGameEarlyText.text = "Tell autopilot ship to leave early : [RMB] (Hold)";
            if (PingScan.IsPressed())
            {
                holdButtonToEndGameEarlyHoldTime += Time.deltaTime;
                if (holdButtonToEndGameEarlyHoldTime > 1f)
                {
                    votedToLeaveEarly = true;
                    // The vote only raises this machine's own count in this stub and nothing is
                    // sent to other players; in the game a vote reaches the server, so every dead
                    // player sees the same tally.
                    votesForShipToLeaveEarly++;
                }
            }
            else holdButtonToEndGameEarlyHoldTime = 0f;
        }
        else holdButtonToEndGameEarlyText.text = "Voted for ship to leave early";
        int dead = StartOfRound.Instance.allPlayerScripts.Count(p => p.isPlayerDead);
        holdButtonToEndGameEarlyVotesText.text = "(" + votesForShipToLeaveEarly + "/" + dead + " Voted)";
    }

    // While the local player is dead, one portrait for each dead player, the local one included.
    private void UpdateBoxes(PlayerControllerB me)
    {
        foreach (var pair in spectatingPlayerBoxes.Where(b => !me.isPlayerDead || !b.Value.isPlayerDead).ToList())
        {
            spectatingPlayerBoxes.Remove(pair.Key);
            Destroy(pair.Key.gameObject);
        }
        if (!me.isPlayerDead) return;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!p.isPlayerDead || spectatingPlayerBoxes.ContainsValue(p)) continue;
            var box = new GameObject("PlayerBox", typeof(RectTransform), typeof(Animator));
            box.transform.SetParent(SpectateBoxesContainer, false);
            box.transform.localPosition = new Vector3(0f, -130f * spectatingPlayerBoxes.Count, 0f);
            var image = new GameObject("Image", typeof(RectTransform), typeof(RawImage));
            image.transform.SetParent(box.transform, false);
            ((RectTransform)image.transform).sizeDelta = new Vector2(100f, 100f);
            var label = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(box.transform, false);
            label.transform.localPosition = new Vector3(60f, 0f, 0f);
            var text = label.GetComponent<TextMeshProUGUI>();
            text.text = p.playerUsername;
            text.fontSize = 30f;
            spectatingPlayerBoxes[box.GetComponent<Animator>()] = p;
        }
    }
}
