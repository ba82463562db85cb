// Stand-in for the game server: the network loop, the packet log and the dispatch. Handlers live in
// the other StubServer.*.cs files, one partial file per area.
using System.Text;
using LiteNetLib;
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    private readonly StubOptions _options;
    private readonly EventBasedNetListener _listener = new();
    private readonly NetManager _net;
    private readonly Dictionary<NetPeer, Session> _sessions = new();
    internal ContentDb Content { get; private set; }

    public StubServer(StubOptions options)
    {
        _options = options;
        Content = ContentDb.Load(options.Content);
        WorldGen.SetZone(Content.Zone);
        RegisterAccount();
        RegisterWorld();
        RegisterStaff();
        _net = new NetManager(_listener) { AutoRecycle = true };
        _listener.ConnectionRequestEvent += request => request.AcceptIfKey("Quaririx");
        _listener.PeerConnectedEvent += peer => _sessions[peer] = new Session { Peer = peer };
        _listener.PeerDisconnectedEvent += (peer, _) => { if (_sessions.Remove(peer, out var s)) Leave(s); };
        _listener.NetworkReceiveEvent += (peer, reader, _, _) =>
        {
            var data = reader.GetRemainingBytes();
            if (_sessions.TryGetValue(peer, out var session)) Receive(session, data);
        };
    }

    public void Start() => _net.Start(System.Net.IPAddress.Loopback, System.Net.IPAddress.IPv6Loopback, _options.Port);

    public void Stop() => _net.Stop();

    public void Poll()
    {
        _net.PollEvents();
        Tick();
    }

    /// <summary>Logs the packet as one line (type and JSON) and hands it to its handler.</summary>
    internal void Receive(Session session, byte[] data)
    {
        if (data.Length < 1) return;
        var type = (PacketType)data[0];
        string body = data.Length > 1 ? Encoding.UTF8.GetString(data, 1, data.Length - 1) : "";
        if (type != PacketType.Move) Console.WriteLine($"<- {type} {body}");
        try { Handle(session, type, data); }
        catch (Exception e) { Console.WriteLine($"!! {type}: {e.Message}"); }
    }

    internal void Send<T>(Session session, PacketType type, T value, bool reliable = true)
    {
        session.Peer?.Send(Packets.Write(type, value), reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable);
    }

    internal void SendRaw(Session session, byte[] data) => session.Peer?.Send(data, DeliveryMethod.Unreliable);

    private readonly Dictionary<PacketType, Action<Session, byte[]>> _handlers = new();

    /// <summary>Registers the handler of one packet type, reading its message as T.</summary>
    private void On<T>(PacketType type, Action<Session, T> handler) => _handlers[type] = (s, d) => handler(s, Packets.Read<T>(d));

    private void Handle(Session session, PacketType type, byte[] data)
    {
        if (_handlers.TryGetValue(type, out var handler)) handler(session, data);
    }

    internal IEnumerable<Session> InWorld => _sessions.Values.Where(s => s.Player != null);
}
