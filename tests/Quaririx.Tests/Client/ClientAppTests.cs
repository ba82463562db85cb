/*
 * Each test reaches into ClientApp's private methods and fields by name through the Call, Get and
 * Set helpers, so renaming one of those members breaks the test at run time rather than at build
 * time. The static constructor points XDG_CONFIG_HOME at a temporary folder before any ClientApp
 * exists. Config and settings that one instance saves are then read back by a second instance, and
 * these files stay in that folder for the rest of the process.
 */
using System.Numerics;
using System.Reflection;
using Quaririx.Client;
using Silk.NET.Input;
using Xunit;

namespace Quaririx.Tests;

/// <summary>The client's start (options, config), login typing and settings; settings and config go
/// to a private XDG_CONFIG_HOME.</summary>
public class ClientAppTests
{
    /// <summary>
    /// The process id keeps runs in separate processes from sharing a config folder.
    /// </summary>
    private static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "quaririx-client-tests-" + Environment.ProcessId);

    /// <summary>
    /// A static constructor runs before the first instance of this class is created, so every
    /// test's ClientApp already sees the redirected variable.
    /// </summary>
    static ClientAppTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    /// <summary>
    /// GetMethod throws AmbiguousMatchException if the name is overloaded. An exception thrown by
    /// the invoked method arrives wrapped in TargetInvocationException.
    /// </summary>
    private static object Call(object app, string name, params object[] args) =>
        app.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(app, args);

    private static T Get<T>(object app, string field) =>
        (T)app.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(app)!;

    private static void Set(object app, string field, object value) =>
        app.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(app, value);

    [Fact]
    public void ArgValueReadsSpacedAndEqualsForms()
    {
        // Both the "--name value" and "--name=value" forms are given, along with a bare flag that
        // takes no value.
        string[] args = { "--server", "example.org:7001", "--content=/tmp/c", "--fullscreen" };
        Assert.Equal("example.org:7001", ClientApp.ArgValue(args, "--server"));
        Assert.Equal("/tmp/c", ClientApp.ArgValue(args, "--content"));
        Assert.Null(ClientApp.ArgValue(args, "--assets"));
        // A flag that is the last argument has nothing after it, so it reads as absent rather than
        // throwing.
        Assert.Null(ClientApp.ArgValue(new[] { "--server" }, "--server"));
    }

    [Fact]
    public void ServerOptionOverridesSavedConfig()
    {
        var saved = new ClientApp();
        Set(saved, "_host", "10.0.0.5");
        // The port is saved as "07000", and the host-only run below reads it back as "7000", so
        // the leading zero is lost between saving and loading.
        Set(saved, "_port", "07000");
        Call(saved, "SaveConfig");
        string missing = Path.Combine(ConfigHome, "no-content");

        // Without zone.json Run stops at the content load, after it has read its options.
        var app = new ClientApp();
        Assert.ThrowsAny<IOException>(() => app.Run(new[] { "--server", "example.org:7001", "--content", missing }));
        Assert.Equal("example.org", Get<string>(app, "_host"));
        Assert.Equal("7001", Get<string>(app, "_port"));

        var hostOnly = new ClientApp();
        // With only a host given, the host is overridden and the port still comes from the saved
        // config.
        Assert.ThrowsAny<IOException>(() => hostOnly.Run(new[] { "--server", "example.org", "--content", missing }));
        Assert.Equal("example.org", Get<string>(hostOnly, "_host"));
        Assert.Equal("7000", Get<string>(hostOnly, "_port"));
    }

    [Fact]
    public void LoginTypingFillsFieldsAndTabMoves()
    {
        var app = new ClientApp();
        // Letter keys arrive as lowercase characters and Number1 as '1', which gives "bob1".
        foreach (var key in new[] { Key.B, Key.O, Key.B, Key.Number1 }) Call(app, "OnKey", key);
        // Tab moves the focus from the user field to the password field, so the next keys go to
        // _pass.
        Call(app, "OnKey", Key.Tab);
        foreach (var key in new[] { Key.S, Key.Period }) Call(app, "OnKey", key);
        Assert.Equal("bob1", Get<string>(app, "_user"));
        Assert.Equal("s.", Get<string>(app, "_pass"));
        Assert.Equal(3, Get<int>(app, "_focus"));
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        var app = new ClientApp();
        // Binds and _panelPos are changed below without a setter, and only SetWindowMode follows
        // them. The reloaded binding and panel position can only match if that last call writes
        // the whole settings file.
        Call(app, "LoadSettings");
        Call(app, "SetMusicVolume", 0.25f);
        // The value 1 comes back as 110 after the reload, as the assertion below checks.
        Call(app, "SetCameraFov", 1f);
        app.Binds["Jump"] = Key.J;
        Get<Dictionary<string, Vector2>>(app, "_panelPos")["bags"] = new Vector2(40f, 50f);
        Call(app, "SetWindowMode", "borderless");

        var again = new ClientApp();
        Call(again, "LoadSettings");
        Assert.True(File.Exists(Path.Combine(ConfigHome, "Quaririx", "settings.json")));
        // The last argument compares to 3 decimal places.
        Assert.Equal(0.25f, Get<float>(again, "_musicVolume"), 3);
        Assert.Equal(110f, Get<float>(again, "_camFov"), 3);
        Assert.Equal("borderless", Get<string>(again, "_windowMode"));
        Assert.Equal(Key.J, again.Binds["Jump"]);
        Assert.Equal(new Vector2(40f, 50f), Get<Dictionary<string, Vector2>>(again, "_panelPos")["bags"]);
    }
}
