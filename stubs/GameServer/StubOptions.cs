// Stand-in for the game server: its command-line options.
namespace Quaririx.ServerStub;

internal sealed class StubOptions
{
    public string Content = "";
    public int Port = 7777;
    public byte Role;
    public bool TestRealm;

    public static StubOptions Parse(string[] args)
    {
        var o = new StubOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--content": o.Content = next; i++; break;
                case "--port": o.Port = int.Parse(next); i++; break;
                case "--role": o.Role = byte.Parse(next); i++; break;
                case "--test-realm": o.TestRealm = true; break;
            }
        }
        if (o.Content.Length == 0) o.Content = FindContent(AppContext.BaseDirectory) ?? FindContent(Directory.GetCurrentDirectory()) ?? "content";
        return o;
    }

    private static string FindContent(string from)
    {
        for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "content");
            if (File.Exists(Path.Combine(candidate, "zone.json"))) return candidate;
        }
        return null;
    }
}
