// Stand-in for Unity Netcode's named messages (Unity.Netcode.CustomMessagingManager): one per started
// session; sends go straight to the TCP link, arrivals run their handler in NetworkManager.Update.
using System.Collections.Generic;

namespace Unity.Netcode;

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
    internal readonly NetSession Session;

    internal CustomMessagingManager(NetSession session) => Session = session;

    // A second registration of the same name replaces the first.
    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
        Session.Send(messageName, clientId, messageStream.ToArray());

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        byte[] payload = messageStream.ToArray();
        foreach (ulong id in clientIds) Session.Send(messageName, id, payload);
    }

    // Stand-in only (no such member in Netcode): queues a message as if it had arrived from senderClientId,
    // so the game stand-in can play a malformed or forged packet. It is handled in the next NetworkManager.Update.
    public void InjectNamedMessage(string name, ulong senderClientId, byte[] payload) =>
        Session.Enqueue(NetSession.Message, senderClientId, name, payload);

    // An unknown name is dropped.
    internal void Dispatch(string name, ulong sender, byte[] payload)
    {
        if (handlers.TryGetValue(name, out HandleNamedMessageDelegate h))
            h(sender, new FastBufferReader(payload, Unity.Collections.Allocator.Temp));
    }
}
