// Stand-in for the game server (the real one is not rebuilt here): a plain LiteNetLib server that
// keeps what it is told in memory for the run, applies no game rules and prints every packet.
namespace Quaririx.ServerStub;

internal static class Program
{
    private static void Main(string[] args)
    {
        var options = StubOptions.Parse(args);
        var server = new StubServer(options);
        server.Start();
        Console.WriteLine($"Server stand-in on 127.0.0.1:{options.Port}, content {options.Content}");
        while (true)
        {
            server.Poll();
            Thread.Sleep(15);
        }
    }
}
