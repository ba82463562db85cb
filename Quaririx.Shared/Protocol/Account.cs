using System.Collections.Generic;

namespace Quaririx.Shared;

public partial class AuthRequest
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
}

public partial class RecoverRequest
{
    public string Email { get; set; } = "";
}

public partial class ResetPasswordRequest
{
    public string Email { get; set; } = "";
    public string Code { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>The answer to every account and character request, and to leaving the world.</summary>
public partial class AuthResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public bool CanTestRealm { get; set; }
    public List<CharacterSummary> Characters { get; set; } = new();
}

public partial class CharacterSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string ClassId { get; set; } = "";
    public int Level { get; set; }
}

public partial class CreateCharacterRequest
{
    public string Name { get; set; } = "";
    public string ClassId { get; set; } = "";
    /// <summary>'|'-separated looks, as the character screen packs them.</summary>
    public string Look { get; set; } = "";
}

/// <summary>An id with what to do with it: target, attack, interact, select a character in a realm.</summary>
public partial class IdRequest
{
    public int Id { get; set; }
    public bool Attack { get; set; }
    public string Realm { get; set; } = "";
    public string Target { get; set; } = "";
}

public partial class ReadyNotice
{
}
