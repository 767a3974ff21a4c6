// Who is spectating what, sent to the rest of the lobby
// ---------------------------------------------------
//
// Every client tells the host what its spectate camera is following, or where its
// freecam is floating. The message is small: a kind, a player index, an enemy id
// and a position. It is sent again when the answer changes, and every couple of
// seconds when nothing changes.
//
// The host relays each answer to the other clients. Everyone keeps the latest
// answer from everyone else. Answers that are too old are dropped.

using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RefinedSpectating
{
    /// <summary>
    /// Each frame reads the spectate camera, publishes it to the lobby and keeps the table of
    /// answers from others. Everything here runs on the main thread, so nothing is locked.
    /// </summary>
    internal static class SpectateNet
    {
        /// <summary>
        /// Both ends must use the same two names. Client to host goes on the first, host to other
        /// clients on the second.
        /// </summary>
        private const string ToHost = "gardero.RefinedSpectating.Watch";
        private const string ToClients = "gardero.RefinedSpectating.WatchRelay";
        /// <summary>
        /// Written first in every message. A message with any other value is dropped before its
        /// body is read.
        /// </summary>
        private const byte Format = 1;

        // How often, at most, a spectator restates its answer when nothing changes.
        private const float Heartbeat = 2f;

        // The soonest a changed answer goes out, so quick switching does not flood the lobby.
        private const float MinGap = 0.2f;

        // An answer this old stops being shown: a label on someone who left is worse than nothing.
        private const float Expire = 7f;

        // What this machine currently says about itself.
        public static WatchState Mine;

        // Everyone else, by index in allPlayerScripts. Not guarded: everything here
        // runs on the game's main thread, the message handlers too.
        public static readonly Dictionary<int, WatchState> Others = new Dictionary<int, WatchState>();

        public static int MessagesIn;
        public static int MessagesOut;

        private static CustomMessagingManager _registered;
        private static WatchState _lastSent;
        /// <summary>
        /// Starting far in the past makes the first answer go out at once: 0 - (-100) = 100 is more
        /// than either gap.
        /// </summary>
        private static float _lastSendTime = -100f;
        private static readonly List<ulong> Targets = new List<ulong>();
        /// <summary>
        /// Keys are collected here and removed afterwards, because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private static readonly List<int> Stale = new List<int>();

        // Called once a frame.
        public static void Update()
        {
            var nm = NetworkManager.Singleton;

            // No lobby: drop whatever the last one left behind and leave.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                // Clearing _registered means the handlers are registered again on the next lobby,
                // even if it reuses the same manager.
                _registered = null;
                Others.Clear();
                Mine = default;
                return;
            }

            // Handlers are registered once per CustomMessagingManager. A new manager means a new
            // session, so the old table and send timer are reset too.
            if (_registered != nm.CustomMessagingManager)
            {
                _registered = nm.CustomMessagingManager;
                _registered.RegisterNamedMessageHandler(ToHost, OnFromClient);
                _registered.RegisterNamedMessageHandler(ToClients, OnFromHost);
                Others.Clear();
                _lastSendTime = -100f;
            }

            Mine = ComputeMine();

            float now = Time.realtimeSinceStartup;

            // Drop entries for players who are gone or have gone silent.
            Stale.Clear();
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            foreach (var pair in Others)
            {
                // A slot neither controlled nor dead is empty. Expire is 7 s and the heartbeat 2
                // s, so three heartbeats can be lost before an entry goes.
                if (players == null || pair.Key < 0 || pair.Key >= players.Length || players[pair.Key] == null
                    || (!players[pair.Key].isPlayerControlled && !players[pair.Key].isPlayerDead)
                    || now - pair.Value.Received > Expire)
                {
                    Stale.Add(pair.Key);
                }
            }
            foreach (int key in Stale)
            {
                Others.Remove(key);
            }

            // Only Kind, Player and Enemy count as a change. A freecam that only moves waits for
            // the heartbeat. Example: a switch at 10.1 s after a send at 10.0 s goes out on the
            // first frame past 10.2 s. With no switch, the next send is the first frame past 12.0
            // s.
            if ((Mine.Kind != _lastSent.Kind || Mine.Player != _lastSent.Player || Mine.Enemy != _lastSent.Enemy)
                ? now - _lastSendTime > MinGap
                : now - _lastSendTime > Heartbeat)
            {
                // Set before sending, so a send that throws is not repeated until the next change
                // or heartbeat.
                _lastSent = Mine;
                _lastSendTime = now;
                try
                {
                    Send(nm, Mine);
                }
                catch (System.Exception ex)
                {
                    DiagnosticsTelemetry.Errors++;
                    Plugin.Log.LogWarning("Sending spectate state: " + ex.Message);
                }
            }
        }

        // What this player is looking at right now.
        // Free camera is checked first: while it is on, the enemy and player
        // spectating state can still say something, and free camera is what the player is doing.
        private static WatchState ComputeMine()
        {
            var none = new WatchState { Kind = WatchKind.None, Player = -1 };

            PlayerControllerB me = Spectator.Local();
            StartOfRound round = StartOfRound.Instance;
            if (me == null || round == null || !me.isPlayerDead || !Plugin.Cfg.Enabled.Value)
            {
                return none;
            }

            // Freecam wins over the other checks, because the spectated player can stay set while
            // the free camera is on.
            if (Freecam.Active)
            {
                var s = new WatchState { Kind = WatchKind.Freecam, Player = -1 };
                if (round.spectateCamera != null)
                {
                    s.Pos = round.spectateCamera.transform.position;
                }
                return s;
            }

            if (SpectateEnemiesCompat.SpectatingEnemies)
            {
                EnemyAI enemy = SpectateEnemiesCompat.CurrentEnemy();
                // An enemy that is not spawned has no id the others could resolve, so it counts as
                // nothing.
                if (enemy != null && enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned)
                {
                    return new WatchState { Kind = WatchKind.Enemy, Enemy = enemy.NetworkObject.NetworkObjectId, Player = -1 };
                }
                return none;
            }

            PlayerControllerB target = me.spectatedPlayerScript;
            // A dead target also counts as nothing, the same as having no target.
            if (target != null && !target.isPlayerDead)
            {
                int index = System.Array.IndexOf(round.allPlayerScripts, target);
                if (index >= 0)
                {
                    return new WatchState { Kind = WatchKind.Player, Player = index };
                }
            }
            return none;
        }

        // This player's index in allPlayerScripts, -1 if it is not known.
        internal static int LocalIndex()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB me = Spectator.Local();
            return round != null && me != null ? System.Array.IndexOf(round.allPlayerScripts, me) : -1;
        }

        private static void Send(NetworkManager nm, WatchState s)
        {
            // The host does not send to itself. It passes its own answer straight to the clients,
            // under its own slot.
            if (nm.IsServer)
            {
                Relay(nm, LocalIndex(), s, except: NetworkManager.ServerClientId);
                return;
            }
            using (var w = new FastBufferWriter(64, Allocator.Temp))
            {
                w.WriteValueSafe(Format);
                WriteBody(w, s);
                // Reliable delivery keeps a changed answer from being lost between heartbeats.
                nm.CustomMessagingManager.SendNamedMessage(ToHost, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
                MessagesOut++;
            }
        }

        private static void WriteBody(FastBufferWriter w, WatchState s)
        {
            w.WriteValueSafe((byte)s.Kind);
            w.WriteValueSafe(s.Player);
            w.WriteValueSafe(s.Enemy);
            w.WriteValueSafe(s.Pos);
        }

        /// <summary>
        /// Reads fields in the order WriteBody writes them. A message that is too short throws, and
        /// the handler's catch takes it.
        /// </summary>
        private static WatchState ReadBody(FastBufferReader r)
        {
            r.ReadValueSafe(out byte kind);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out ulong enemy);
            r.ReadValueSafe(out Vector3 pos);

            // Any kind above Freecam becomes None.
            var s = new WatchState
            {
                Kind = kind <= (byte)WatchKind.Freecam ? (WatchKind)kind : WatchKind.None,
                Player = player,
                Enemy = enemy,
                Pos = pos,
            };
            // A NaN position becomes zero so it never reaches a transform.
            if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z))
            {
                s.Pos = Vector3.zero;
            }
            return s;
        }

        private static void OnFromClient(ulong sender, FastBufferReader r)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                StartOfRound round = StartOfRound.Instance;
                if (nm == null || !nm.IsServer || round == null)
                {
                    return;
                }
                r.ReadValueSafe(out byte format);
                if (format != Format)
                {
                    return;
                }
                WatchState s = ReadBody(r);

                int index;
                // The slot comes from the host's own table for the sender. Clients never name
                // their own slot, so one cannot speak for another.
                if (!round.ClientPlayerList.TryGetValue(sender, out index))
                {
                    return; // a client that has not joined yet speaks to no one
                }
                MessagesIn++;
                Store(index, s);
                // The sender already knows its answer, so it is left out of the relay.
                Relay(nm, index, s, sender);
            }
            catch (System.Exception ex)
            {
                DiagnosticsTelemetry.Errors++;
                if (Plugin.Cfg.DebugLog.Value)
                {
                    Plugin.Log.LogWarning("Spectate state from client: " + ex.Message);
                }
            }
        }

        // To every client except the one it came from and the host.
        private static void Relay(NetworkManager nm, int index, WatchState s, ulong except)
        {
            // A host whose own slot is not yet known sends nothing.
            if (index < 0)
            {
                return;
            }
            Targets.Clear();
            foreach (ulong id in nm.ConnectedClientsIds)
            {
                if (id != except && id != NetworkManager.ServerClientId)
                {
                    Targets.Add(id);
                }
            }
            if (Targets.Count == 0)
            {
                return;
            }
            using (var w = new FastBufferWriter(64, Allocator.Temp))
            {
                w.WriteValueSafe(Format);
                // The slot goes before the body: clients cannot see who sent the original message,
                // only the host.
                w.WriteValueSafe(index);
                WriteBody(w, s);
                nm.CustomMessagingManager.SendNamedMessage(ToClients, Targets, w, NetworkDelivery.Reliable);
                MessagesOut++;
            }
        }

        private static void OnFromHost(ulong sender, FastBufferReader r)
        {
            try
            {
                if (sender != NetworkManager.ServerClientId)
                {
                    // Only relays from the host are accepted; anything else is dropped unread.
                    return; // a client pretending to be the host
                }
                r.ReadValueSafe(out byte format);
                if (format != Format)
                {
                    return;
                }
                r.ReadValueSafe(out int index);
                WatchState s = ReadBody(r);
                MessagesIn++;
                Store(index, s);
            }
            catch (System.Exception ex)
            {
                DiagnosticsTelemetry.Errors++;
                if (Plugin.Cfg.DebugLog.Value)
                {
                    Plugin.Log.LogWarning("Spectate state from host: " + ex.Message);
                }
            }
        }

        private static void Store(int index, WatchState s)
        {
            StartOfRound round = StartOfRound.Instance;
            // Store checks every index itself, because the index read from the host is not checked
            // here. Its own slot is never stored, so Others never holds the local player.
            if (round == null || index < 0 || index >= round.allPlayerScripts.Length || index == LocalIndex())
            {
                return; // not a player this client knows, or this player itself
            }
            // A player index outside the table cannot be resolved on this client, so the answer
            // counts as nothing.
            if (s.Kind == WatchKind.Player && (s.Player < 0 || s.Player >= round.allPlayerScripts.Length))
            {
                s.Kind = WatchKind.None;
            }
            // Timed with this client's own clock, so Expire never compares clocks from two
            // machines.
            s.Received = Time.realtimeSinceStartup;

            // "Watching nothing" removes the entry at once instead of waiting for Expire.
            if (s.Kind == WatchKind.None)
            {
                Others.Remove(index);
            }
            else
            {
                Others[index] = s;
            }

            if (Plugin.Cfg.DebugLog.Value)
            {
                Plugin.Log.LogInfo("Spectate: " + round.allPlayerScripts[index].playerUsername + " -> " + Describe(s));
            }
        }

        // What another player's state means, read at the moment somebody asks.
        // Never stored: a player can leave and another take the same slot between
        // two messages, and the name has to be the one there is now.
        public static PlayerControllerB PlayerAt(int index)
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null && index >= 0 && index < round.allPlayerScripts.Length
                ? round.allPlayerScripts[index] : null;
        }

        public static EnemyAI EnemyById(ulong id)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null)
            {
                return null;
            }
            NetworkObject obj;
            // A destroyed object can stay in the table, so the Unity null check is needed as well
            // as the lookup.
            return nm.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) && obj != null
                ? obj.GetComponent<EnemyAI>() : null;
        }

        public static string Describe(in WatchState s)
        {
            switch (s.Kind)
            {
                case WatchKind.Player:
                {
                    PlayerControllerB p = PlayerAt(s.Player);
                    return p != null ? p.playerUsername : "someone";
                }
                case WatchKind.Enemy:
                {
                    EnemyAI e = EnemyById(s.Enemy);
                    return e != null && e.enemyType != null ? e.enemyType.enemyName : "an enemy";
                }
                case WatchKind.Freecam:
                    return "Freecam";
                // None describes as an empty string, which shows as no label.
                default:
                    return "";
            }
        }
    }
}
