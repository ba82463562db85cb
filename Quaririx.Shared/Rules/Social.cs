using System;

namespace Quaririx.Shared;

/// <summary>Chat channels; ChatMessage.Channel carries the byte.</summary>
public enum ChatChannel : byte
{
    Local = 0,
    Global = 1,
    Party = 2,
    Guild = 3,
    Whisper = 4,
    Fun = 5,
    Warning = 6,
    System = 7,
}

/// <summary>The ChatChannel values as byte constants, for switches over ChatMessage.Channel.</summary>
public static partial class ChatChannels
{
    public const byte Local = (byte)ChatChannel.Local;
    public const byte Global = (byte)ChatChannel.Global;
    public const byte Party = (byte)ChatChannel.Party;
    public const byte Guild = (byte)ChatChannel.Guild;
    public const byte Whisper = (byte)ChatChannel.Whisper;
    public const byte Fun = (byte)ChatChannel.Fun;
    public const byte Warning = (byte)ChatChannel.Warning;
    public const byte System = (byte)ChatChannel.System;
}

/// <summary>Guild rank permission bits (GuildDto.MyPermissions, rank Permissions).</summary>
[Flags]
public enum GuildPermission
{
    Invite = 1,
    Kick = 2,
    Promote = 4,
    Demote = 8,
    EditMotd = 16,
    EditDescription = 32,
    Bank = 64,
    /// <summary>The same bit as Bank: use of the guild vault.</summary>
    ManageBank = Bank,
}

/// <summary>When an area's weather runs: at random, always, on set days, or never.</summary>
public enum WeatherMode
{
    Random = 0,
    Always = 1,
    Daily = 2,
    Never = 3,
}
