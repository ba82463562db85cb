using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using LiteNetLib;
using Quaririx.Client;
using Quaririx.ServerStub;
using Quaririx.Shared;

namespace Quaririx.Tests;

/// <summary>
/// The server stand-in and windowless clients joined over loopback UDP, as the program joins them:
/// each client runs its own Connect, Send and Apply; the test pumps both ends until a condition holds.
/// </summary>
internal sealed class StubLink : IDisposable
{
    internal static readonly string ContentDir = FindContent();
    internal readonly StubServer Server;
    private readonly int _port;
    private readonly List<(ClientApp app, NetManager net)> _clients = new();

    static StubLink() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "quaririx-client-tests-" + Environment.ProcessId));

    internal StubLink(params string[] options)
    {
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) _port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        Server = new StubServer(StubOptions.Parse(new[] { "--content", ContentDir, "--port", _port.ToString() }.Concat(options).ToArray()));
        Server.Start();
    }

    /// <summary>A client as its Run sets it up (content, sounds, the network listener), minus the window.</summary>
    internal ClientApp Client()
    {
        var app = new ClientApp();
        Set(app, "_content", ContentDb.Load(ContentDir));
        Set(app, "_sfx", new Sfx(ContentDir));
        var listener = new EventBasedNetListener();
        listener.PeerConnectedEvent += peer => Call(app, "OnConnected", peer);
        listener.PeerDisconnectedEvent += (peer, info) => Call(app, "OnDisconnected", peer, info);
        listener.NetworkReceiveEvent += (peer, reader, ch, method) => Call(app, "Apply", reader.GetRemainingBytes());
        var net = new NetManager(listener) { AutoRecycle = true, ChannelsCount = 2 };
        Set(app, "_listener", listener);
        Set(app, "_net", net);
        Set(app, "_host", "127.0.0.1");
        Set(app, "_port", _port.ToString());
        _clients.Add((app, net));
        return app;
    }

    /// <summary>Polls the server and every client until the condition holds (false after 5 s).</summary>
    internal bool Pump(Func<bool> until)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < end)
        {
            Server.Poll();
            foreach (var (_, net) in _clients) net.PollEvents();
            if (until()) return true;
            Thread.Sleep(5);
        }
        return false;
    }

    /// <summary>Registers an account, makes a character of the class and enters the world with it.</summary>
    internal ClientApp Player(string user, string name, int classIndex = 0)
    {
        var app = Client();
        Set(app, "_user", user);
        Set(app, "_pass", "pw" + user);
        Set(app, "_email", user + "@example.com");
        Set(app, "_loginForm", LoginForm.Register);
        Call(app, "Submit");
        Pump(() => Get<object>(app, "_screen").ToString() == "Characters");
        Call(app, "OpenCreate");
        Set(app, "_classIndex", classIndex);
        Set(app, "_charName", name);
        Call(app, "Submit");
        Pump(() => Get<List<CharacterSummary>>(app, "_characters").Count > 0);
        Call(app, "EnterSelected");
        Pump(() => Get<object>(app, "_screen").ToString() == "World" && Get<bool>(app, "_layoutSeen") && Get<bool>(app, "_havePos"));
        Call(app, "EndLoading");
        return app;
    }

    /// <summary>The reset code the server printed for an account.</summary>
    internal string ResetCodeOf(string user) =>
        ((Dictionary<string, Account>)typeof(StubServer).GetField("_accounts", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Server)!)[user].ResetCode;

    internal static object Call(object app, string name, params object[] args) =>
        app.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == name && m.GetParameters().Length == args.Length && !m.IsGenericMethod).Invoke(app, args);

    /// <summary>The client's own Send with a message of the type the client sends.</summary>
    internal static void Send<T>(ClientApp app, PacketType type, T value) =>
        app.GetType().GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic)!.MakeGenericMethod(typeof(T)).Invoke(app, new object[] { type, value, true });

    private static FieldInfo Field(object app, string name) => app.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;

    internal static T Get<T>(object app, string name) => (T)Field(app, name).GetValue(app)!;

    internal static void Set(object app, string name, object value) => Field(app, name).SetValue(app, value);

    internal static PlayerStateDto Me(ClientApp app) => Get<PlayerStateDto>(app, "_localPlayer");

    private static string FindContent([CallerFilePath] string source = "")
    {
        for (var dir = new DirectoryInfo(Path.GetDirectoryName(source)!); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "content", "zone.json"))) return Path.Combine(dir.FullName, "content");
        throw new DirectoryNotFoundException("content/");
    }

    public void Dispose()
    {
        foreach (var (_, net) in _clients) net.Stop();
        Server.Stop();
    }
}
