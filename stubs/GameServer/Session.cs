// Stand-in for the game server: one connection, its account and the character it plays.
using LiteNetLib;
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed class Session
{
    public NetPeer Peer;
    public Account Account;
    /// <summary>The character in the world, or null on the login and character screens.</summary>
    public PlayerStateDto Player;
    public float X, Z, Yaw, Air, AirVel, AirTime, ApexY;
    /// <summary>Seconds to the next auto-attack swing; whether it moved since the last snapshot.</summary>
    public float Swing;
    public bool Moved;
}

internal sealed class Account
{
    public string Username = "";
    public string Password = "";
    public string Email = "";
    public string ResetCode = "";
    public List<CharacterSummary> Characters = new();
    public Dictionary<int, string> Looks = new();
}
