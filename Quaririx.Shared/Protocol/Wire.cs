/*
 * Wire forms of buildings and props, and the conversion between a prop's wire form and the zone's
 * PropDef. PieceWire flattens a piece-to-texture map into one string using two control characters
 * as separators and can split it back again. PropWire calls PieceWire in both directions and
 * copies every other field straight across. When going to the wire it also swaps null strings,
 * arrays and maps for empty ones.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Quaririx.Shared;

/// <summary>A building on the wire: colours as 0..255 bytes, piece skins packed by PieceWire.</summary>
public partial class BuildingDto
{
    public string Kind { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float W { get; set; }
    public float D { get; set; }
    public float H { get; set; }
    public float Yaw { get; set; }
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
    public byte RoofR { get; set; }
    public byte RoofG { get; set; }
    public byte RoofB { get; set; }
    public string Texture { get; set; } = "";
    public string Pieces { get; set; } = "";
    public string ModelPath { get; set; } = "";
}

/// <summary>A prop on the wire; PropWire turns it into the zone's PropDef and back.</summary>
public partial class PropDto
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    /// <summary>
    /// Scale and the per-axis scales default to 1, so a prop built without them keeps its natural
    /// size instead of collapsing to zero.
    /// </summary>
    public float Scale { get; set; } = 1f;
    public float Sx { get; set; } = 1f;
    public float Sy { get; set; } = 1f;
    public float Sz { get; set; } = 1f;
    public float Bright { get; set; }
    public float[] Tint { get; set; } = Array.Empty<float>();
    public string Texture { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public string Pieces { get; set; } = "";
    public Dictionary<string, float[]> PieceTints { get; set; } = new();
    public string SignLeft { get; set; } = "";
    public string SignRight { get; set; } = "";
    public string SignFront { get; set; } = "";
    public string SignBack { get; set; } = "";
}

/// <summary>Piece skins (mesh piece to texture id) packed into one string.</summary>
public static partial class PieceWire
{
    /// <summary>
    /// These are the ASCII record separator (U+001E) between pairs and the unit separator (U+001F)
    /// between key and value. A key or value containing either character will not split back as it
    /// was packed.
    /// </summary>
    private const char PairSep = '\u001e', KeySep = '\u001f';

    public static string Pack(Dictionary<string, string> pieces)
    {
        if (pieces == null || pieces.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (var pair in pieces)
        {
            // The Length test places a separator before every pair except the first. After the
            // first pair the builder is never empty, because even an empty key appends KeySep.
            if (sb.Length > 0) sb.Append(PairSep);
            sb.Append(pair.Key).Append(KeySep).Append(pair.Value ?? "");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Always returns a dictionary, empty for null or "" input, never null. Each chunk is cut at
    /// its first KeySep, so any later KeySep stays inside the value.
    /// </summary>
    public static Dictionary<string, string> Unpack(string packed)
    {
        var pieces = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(packed)) return pieces;
        foreach (var pair in packed.Split(PairSep))
        {
            var cut = pair.IndexOf(KeySep);
            // A cut of -1 (no KeySep) or 0 (empty key) drops the chunk, so a pair packed with an
            // empty key is lost on the way back. A repeated key keeps its last value.
            if (cut > 0) pieces[pair.Substring(0, cut)] = pair.Substring(cut + 1);
        }
        return pieces;
    }
}

public static partial class PropWire
{
    /// <summary>
    /// Tint is assigned, not cloned, so the PropDef and the DTO share one array. PieceTints gets a
    /// new dictionary, but its float[] values are still shared. dto.PieceTints must not be null,
    /// since the Dictionary copy constructor rejects null.
    /// </summary>
    public static PropDef FromDto(PropDto dto) => new()
    {
        Id = dto.Id, Kind = dto.Kind, X = dto.X, Y = dto.Y, Z = dto.Z, Yaw = dto.Yaw,
        Scale = dto.Scale, Sx = dto.Sx, Sy = dto.Sy, Sz = dto.Sz, Bright = dto.Bright,
        Tint = dto.Tint, Texture = dto.Texture, ModelPath = dto.ModelPath,
        Pieces = PieceWire.Unpack(dto.Pieces), PieceTints = new Dictionary<string, float[]>(dto.PieceTints),
        SignLeft = dto.SignLeft, SignRight = dto.SignRight, SignFront = dto.SignFront, SignBack = dto.SignBack,
    };

    /// <summary>
    /// The reverse of FromDto, with every null reference turned into an empty string, array or map,
    /// so the wire form never carries null. A PropDef whose Pieces map has an empty key will not
    /// round-trip that entry through Unpack.
    /// </summary>
    public static PropDto ToDto(PropDef prop) => new()
    {
        Id = prop.Id ?? "", Kind = prop.Kind ?? "", X = prop.X, Y = prop.Y, Z = prop.Z, Yaw = prop.Yaw,
        Scale = prop.Scale, Sx = prop.Sx, Sy = prop.Sy, Sz = prop.Sz, Bright = prop.Bright,
        Tint = prop.Tint ?? Array.Empty<float>(), Texture = prop.Texture ?? "", ModelPath = prop.ModelPath ?? "",
        Pieces = PieceWire.Pack(prop.Pieces),
        PieceTints = prop.PieceTints == null ? new() : new Dictionary<string, float[]>(prop.PieceTints),
        SignLeft = prop.SignLeft ?? "", SignRight = prop.SignRight ?? "",
        SignFront = prop.SignFront ?? "", SignBack = prop.SignBack ?? "",
    };
}
