using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RefinedSpectating;

// Shares freecam camera poses between players.
//
// Each freecam client sends its camera pose to the host ~10 times a second over a named custom
// message. The host relays it to everyone else, who keep the stream in a time-stamped buffer and
// play it back ~200 ms late, so jittery packets turn into a smooth path at the cost of a small
// delay only the observers see.
//
// The message from a client carries no player index: the host takes the sender's own from the
// player list and the relay adds that verified index.
internal static class GhostNet
{
    /// <summary>
    /// Both names must match on every player running the mod; each is registered once per messaging
    /// manager.
    /// </summary>
    private const string ToHost = "gardero.RefinedSpectating.Pose";
    private const string ToClients = "gardero.RefinedSpectating.PoseRelay";
    /// <summary>
    /// This is the first byte of every packet. Packets with another value are dropped, so change it
    /// whenever the layout changes.
    /// </summary>
    private const byte Format = 1;

    // Minimum seconds between two sends.
    private const float SendGap = 0.1f;

    // Playback delay on observers: the buffered pose at (now - Delay) is shown, which masks
    // packet jitter.
    private const float Delay = 0.2f;

    // Silent for this long and the track is retired.
    private const float Expire = 3f;
    /// <summary>
    /// At about 10 poses a second, 24 samples hold roughly 2.4 s, far more than the 0.2 s playback
    /// delay needs.
    /// </summary>
    private const int MaxSamples = 24;

    private static CustomMessagingManager? _registered;
    private static float _nextSend;

    // Per player index: the received poses, oldest first. Cleared whenever the handlers are registered anew.
    public static readonly Dictionary<int, Track> Poses = new();

    internal sealed class Track
    {
        public float LastReceived;
        public readonly List<(float At, Vector3 Pos, Quaternion Rot)> Samples = new();
    }

    // Called every frame.
    public static void Update()
    {
        var net = NetworkManager.Singleton;
        if (net == null || !net.IsListening || net.CustomMessagingManager == null)
        {
            // Re-registration happens against the next manager.
            _registered = null;
            Poses.Clear();
            return;
        }
        // A new manager instance means a new session, so the handlers are registered on it and old
        // player indices are dropped.
        if (!ReferenceEquals(_registered, net.CustomMessagingManager))
        {
            _registered = net.CustomMessagingManager;
            _registered.RegisterNamedMessageHandler(ToHost, OnFromClient);
            _registered.RegisterNamedMessageHandler(ToClients, OnFromHost);
            Poses.Clear();
        }

        float now = Time.realtimeSinceStartup;

        // Retire tracks that went silent.
        Stale.Clear();
        // Keys are collected first because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var kv in Poses)
        {
            if (now - kv.Value.LastReceived > Expire)
            {
                Stale.Add(kv.Key);
            }
        }
        foreach (int index in Stale)
        {
            Poses.Remove(index);
        }

        var round = StartOfRound.Instance;
        if (!Freecam.Active || round == null || round.spectateCamera == null || now < _nextSend)
        {
            return;
        }
        _nextSend = now + SendGap;

        // The spectate camera pose, which during a freecam is the freecam pose.
        var cam = round.spectateCamera.transform;
        try
        {
            Send(net, cam.position, cam.rotation);
        }
        catch (Exception e)
        {
            // A failed send must not break the freecam.
            DiagnosticsTelemetry.Errors++;
            if (Plugin.Cfg.DebugLog.Value)
            {
                Plugin.Log.LogWarning($"Sending freecam position: {e.Message}");
            }
        }
    }

    // Client to host carries no index (the host takes the sender's own, verified through the
    // player list), host to clients prepends the verified one.
    private static void Send(NetworkManager net, Vector3 pos, Quaternion rot)
    {
        if (net.IsServer)
        {
            // The host is both sender and relay, so its pose goes straight to the clients.
            // Relay skips the host anyway, so excepting it excludes nobody else.
            Relay(net, SpectateNet.LocalIndex(), pos, rot, except: NetworkManager.ServerClientId);
            return;
        }

        // The client packet is 1 + 12 + 16 = 29 bytes and the relay 1 + 4 + 12 + 16 = 33, both
        // within the 48-byte buffer. A larger layout needs a larger size, or WriteValueSafe
        // throws.
        using var w = new FastBufferWriter(48, Allocator.Temp);
        w.WriteValueSafe(Format);
        w.WriteValueSafe(pos);
        w.WriteValueSafe(rot);
        // Unreliable sequenced delivery does not resend lost poses and discards late ones, which
        // suits a stream where only the newest pose matters.
        net.CustomMessagingManager.SendNamedMessage(ToHost, NetworkManager.ServerClientId, w,
            NetworkDelivery.UnreliableSequenced);
    }

    private static readonly List<ulong> Targets = new();
    private static readonly List<int> Stale = new();

    // Server to every client but the sender and itself.
    private static void Relay(NetworkManager net, int index, Vector3 pos, Quaternion rot, ulong except)
    {
        if (index < 0)
        {
            return;
        }

        Targets.Clear();
        foreach (ulong id in net.ConnectedClientsIds)
        {
            // The host is skipped because it already stored the pose itself in OnFromClient.
            if (id != except && id != NetworkManager.ServerClientId)
            {
                Targets.Add(id);
            }
        }
        if (Targets.Count == 0)
        {
            return;
        }

        using var w = new FastBufferWriter(48, Allocator.Temp);
        w.WriteValueSafe(Format);
        w.WriteValueSafe(index);
        w.WriteValueSafe(pos);
        w.WriteValueSafe(rot);
        net.CustomMessagingManager.SendNamedMessage(ToClients, Targets, w, NetworkDelivery.UnreliableSequenced);
    }

    // Host, from any client: the player index comes from the sender's own entry in the player
    // list, never from the message.
    private static void OnFromClient(ulong sender, FastBufferReader r)
    {
        try
        {
            var net = NetworkManager.Singleton;
            var round = StartOfRound.Instance;
            if (net == null || !net.IsServer || round == null)
            {
                return;
            }
            r.ReadValueSafe(out byte format);
            if (format != Format)
            {
                return;
            }
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out Quaternion rot);

            // A sender with no entry in the player list is neither stored nor relayed.
            if (!round.ClientPlayerList.TryGetValue(sender, out int index))
            {
                return;
            }
            Store(index, pos, rot);
            Relay(net, index, pos, rot, except: sender);
        }
        catch
        {
            // A malformed packet is dropped.
        }
    }

    // Client, from the host only.
    private static void OnFromHost(ulong sender, FastBufferReader r)
    {
        try
        {
            // Only the host may assign player indices; packets from anyone else are ignored.
            if (sender != NetworkManager.ServerClientId)
            {
                return;
            }
            r.ReadValueSafe(out byte format);
            if (format != Format)
            {
                return;
            }
            r.ReadValueSafe(out int index);
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out Quaternion rot);
            Store(index, pos, rot);
        }
        catch
        {
        }
    }

    private static void Store(int index, Vector3 pos, Quaternion rot)
    {
        var round = StartOfRound.Instance;
        // Out-of-range indices and the local player's own index are dropped.
        if (round == null || index < 0 || index >= round.allPlayerScripts.Length ||
            index == SpectateNet.LocalIndex())
        {
            return;
        }
        if (!IsFinite(pos) || !IsFinite(rot))
        {
            return;
        }

        if (!Poses.TryGetValue(index, out var track))
        {
            Poses[index] = track = new Track();
        }
        float now = Time.realtimeSinceStartup;
        if (track.Samples.Count > 0 && now - track.LastReceived > 1f)
        {
            track.Samples.Clear(); // a long gap: no interpolating across it
        }
        // Timestamps are this machine's arrival times, not the sender's clock.
        track.Samples.Add((now, pos, Normalize(rot)));
        if (track.Samples.Count > MaxSamples)
        {
            track.Samples.RemoveAt(0);
        }
        track.LastReceived = now;
    }

    // The pose this frame at (now - Delay) across the buffered path; false while the track is
    // empty.
    public static bool Sample(int index, out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = Quaternion.identity;
        if (!Poses.TryGetValue(index, out var t) || t.Samples.Count == 0)
        {
            return false;
        }

        var s = t.Samples;
        // Example: with samples at 10.0 s and 10.1 s and now at 10.25 s, at is 10.05 and u is 0.5,
        // halfway between them.
        float at = Time.realtimeSinceStartup - Delay;
        // A new track holds its first pose until 0.2 s have passed.
        if (at <= s[0].At)
        {
            pos = s[0].Pos;
            rot = s[0].Rot;
            return true;
        }
        for (int i = 1; i < s.Count; i++)
        {
            if (at <= s[i].At)
            {
                float u = Mathf.InverseLerp(s[i - 1].At, s[i].At, at);
                pos = Vector3.Lerp(s[i - 1].Pos, s[i].Pos, u);
                rot = Quaternion.Slerp(s[i - 1].Rot, s[i].Rot, u);
                return true;
            }
        }
        // Past the newest sample the last pose is held, with no extrapolation.
        pos = s[s.Count - 1].Pos;
        rot = s[s.Count - 1].Rot;
        return true;
    }

    // True while a pose for that player arrived within the last second.
    public static bool Fresh(int index) =>
        Poses.TryGetValue(index, out var t) && Time.realtimeSinceStartup - t.LastReceived < 1f;

    private static bool IsFinite(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
        !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    private static bool IsFinite(Quaternion q) =>
        !float.IsNaN(q.x) && !float.IsNaN(q.y) && !float.IsNaN(q.z) && !float.IsNaN(q.w);

    // Unit length, or identity for a degenerate quaternion.
    private static Quaternion Normalize(Quaternion q)
    {
        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        // The 1e-4 floor keeps the division away from zero.
        return m > 1e-4f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
    }
}
