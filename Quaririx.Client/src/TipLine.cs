using System.Numerics;

namespace Quaririx.Client;

/// <summary>One tooltip row; copper above zero renders as a coin line.</summary>
internal readonly record struct TipLine(string Text, Vector4 Color, int Copper = 0);

/// <summary>List helpers so every tooltip line looks the same.</summary>
internal static class TipLines
{
    public static void Add(this List<TipLine> list, (string Text, Vector4 Color) row)
        => list.Add(new TipLine(row.Text, row.Color));
    /// <summary>
    /// Use this for price rows; a copper of 0 or less shows no coin line.
    /// </summary>
    public static void AddMoney(this List<TipLine> list, string text, int copper, Vector4 color)
        => list.Add(new TipLine(text, color, copper));
}
