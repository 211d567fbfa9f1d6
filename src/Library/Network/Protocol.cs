/*
 * Line-based packet transport over TCP. Each packet is written as its full type name, a tab and
 * its JSON, ended by a newline. A background thread reads lines, deserialises them and queues the
 * packets. Process, called from the owner's loop, drains that queue on the caller's thread into
 * ProcessPacket. PacketExtensionRegistry maps exact packet types to handlers.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Library.Network;

public abstract class Packet { }

public static class PacketSerializer
{
    static readonly JsonSerializerOptions Options = new() { IncludeFields = false };

    /// <summary>
    /// Serialising by runtime type writes subclass properties. JSON escapes tabs and newlines
    /// inside strings, so each packet stays on one line.
    /// </summary>
    public static string Serialize(Packet p) => $"{p.GetType().FullName}\t{JsonSerializer.Serialize(p, p.GetType(), Options)}";

    public static Packet Deserialize(string line)
    {
        // A null line, or one without a tab, returns null instead of throwing.
        int tab = line?.IndexOf('\t') ?? -1;
        if (tab < 0) return null;
        // Only concrete Packet types from this assembly are accepted; an unknown name returns
        // null. Malformed JSON still throws JsonException, which Read catches.
        Type type = typeof(Packet).Assembly.GetType(line.Substring(0, tab));
        return type != null && typeof(Packet).IsAssignableFrom(type) && !type.IsAbstract
            ? (Packet)JsonSerializer.Deserialize(line.Substring(tab + 1), type, Options) : null;
    }
}

public class Connection
{
    readonly TcpClient client;
    readonly StreamWriter writer;
    readonly object sendLock = new();
    readonly ConcurrentQueue<Packet> received = new();
    /// <summary>
    /// 1 while open and 0 after Disconnect. The reader thread and callers both touch it, so it is
    /// read with Volatile and cleared with Interlocked.
    /// </summary>
    int connected = 1;

    public bool Connected => Volatile.Read(ref connected) == 1;

    public Connection(TcpClient client)
    {
        this.client = client;
        NetworkStream stream = client.GetStream();
        // UTF8Encoding(false) writes no byte-order mark.
        writer = new StreamWriter(stream, new UTF8Encoding(false));
        new Thread(() => Read(new StreamReader(stream, new UTF8Encoding(false)))) { IsBackground = true, Name = "Connection reader" }.Start();
    }

    void Read(StreamReader reader)
    {
        try
        {
            for (string line; (line = reader.ReadLine()) != null;)
            {
                Packet packet;
                try { packet = PacketSerializer.Deserialize(line); }
                catch (JsonException) { continue; }
                if (packet != null) received.Enqueue(packet);
            }
        }
        catch (Exception) { }
        // Reached at end of stream or on any read error, so the connection is marked closed in
        // both cases.
        Disconnect();
    }

    public void Enqueue(Packet p)
    {
        if (p == null || !Connected) return;
        string line = PacketSerializer.Serialize(p);
        // The lock keeps concurrent senders from interleaving lines, and Flush sends each packet
        // at once.
        try { lock (sendLock) { writer.Write(line); writer.Write('\n'); writer.Flush(); } }
        catch (Exception) { Disconnect(); }
    }

    public void Disconnect()
    {
        // Exchange lets only the first caller close the socket; later calls return at once.
        if (Interlocked.Exchange(ref connected, 0) == 0) return;
        try { client.Close(); } catch (Exception) { }
    }

    public virtual void Process()
    {
        while (received.TryDequeue(out Packet p)) ProcessPacket(p);
    }

    /// <summary>
    /// Ignores packets by default; subclasses override it to handle them.
    /// </summary>
    protected virtual void ProcessPacket(Packet p) { }
}

public static class PacketExtensionRegistry
{
    static readonly Dictionary<Type, Func<object, Packet, bool>> Handlers = [];

    public static void Register<TConnection, TPacket>(Action<TConnection, TPacket> handler) where TPacket : Packet
    {
        // Registering the same packet type again replaces the earlier handler.
        lock (Handlers) Handlers[typeof(TPacket)] = (c, p) =>
        {
            // A null connection is passed through to the handler. A connection of another type
            // returns false, so Dispatch reports the packet as unhandled.
            if (c is not null and not TConnection) return false;
            handler((TConnection)c, (TPacket)p);
            return true;
        };
    }

    public static bool Dispatch(object connection, Packet packet)
    {
        Func<object, Packet, bool> handler;
        // Lookup uses the exact runtime type, so a handler registered for a base class does not
        // receive subclasses. The handler itself runs outside the lock.
        lock (Handlers) if (packet == null || !Handlers.TryGetValue(packet.GetType(), out handler)) return false;
        return handler(connection, packet);
    }
}
