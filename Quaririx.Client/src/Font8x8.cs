/*
 * Builds, once at type load, a table of 8x8 bitmap glyphs for the printable ASCII characters 32 to
 * 126. A local helper parses one 16-character hex string per character into eight row bytes and
 * stores them at the character's code minus 32. The finished table is exposed as a static jagged
 * array of byte rows.
 */
using System.Text.Json.Serialization;
using Quaririx.Shared;
using Quaririx.Shared.Worldgen;

namespace Quaririx.Client;

/// <summary>Tiny 8x8 pixel font for HUD text (ASCII 32..126).</summary>
public static class Font8x8
{
    /// <summary>
    /// Runs only once, through the static field initializer, and returns the fully filled table.
    /// </summary>
    private static byte[][] Build()
    {
        // 95 slots cover codes 32 through 126 inclusive (126 - 32 + 1 = 95), so slot 0 is the
        // space character and slot 94 is '~'.
        byte[][] glyphs = new byte[95][];
        // Each string must be exactly 16 hex digits, two per row for eight rows; a shorter string
        // would make Substring throw during type initialization.
        void Set(char c, string hex)
        {
            for (int r = 0; r < 8; r++)
            {
                // Row r reads characters r*2 and r*2+1, parsed base 16; for '!' (code 33) the rows
                // land in slot 33 - 32 = 1, and row 3 comes from characters 6 and 7 of its string.
                glyphs[c - 32][r] = Convert.ToByte(hex.Substring(r * 2, 2), 16);
            }
        }

        // Every slot must hold an 8-byte row array before any Set call writes into it, otherwise
        // the indexing in Set would hit a null row.
        for (int i = 0; i < glyphs.Length; i++)
        {
            glyphs[i] = new byte[8];
        }

        // Space is set explicitly to eight zero rows, which matches the freshly allocated zeroed
        // array.
        Set(' ', "0000000000000000");
        Set('!', "1818181818001800");
        Set('"', "6666440000000000");
        Set('#', "247E24247E240000");
        Set('$', "183C603C067C1800");
        Set('%', "62640810204C8C00");
        Set('&', "386C38704E663B00");
        Set('\'', "1830300000000000");
        Set('(', "0C18303030180C00");
        Set(')', "30180C0C0C183000");
        Set('*', "00663CFF3C660000");
        Set('+', "0018187E18180000");
        Set(',', "0000000018183000");
        Set('-', "0000007E00000000");
        Set('.', "0000000018180000");
        Set('/', "0204081020408000");
        Set('0', "3C666E7666663C00");
        Set('1', "1838181818187E00");
        Set('2', "3C66060C18307E00");
        Set('3', "3C66061C06663C00");
        Set('4', "0C1C3C6C7E0C0C00");
        Set('5', "7E607C0606663C00");
        Set('6', "3C60607C66663C00");
        Set('7', "7E060C1830303000");
        Set('8', "3C66663C66663C00");
        Set('9', "3C66663E060C3800");
        Set(':', "0018180018180000");
        Set(';', "0018180018183000");
        Set('<', "0C18306030180C00");
        Set('=', "00007E007E000000");
        Set('>', "6030180C18306000");
        Set('?', "3C66060C18001800");
        Set('@', "3C666E6E6E603C00");
        Set('A', "183C667E66666600");
        Set('B', "7C66667C66667C00");
        Set('C', "3C66606060663C00");
        Set('D', "786C6666666C7800");
        Set('E', "7E60607C60607E00");
        Set('F', "7E60607C60606000");
        Set('G', "3C66606E66663C00");
        Set('H', "6666667E66666600");
        Set('I', "3C18181818183C00");
        Set('J', "1E0C0C0C0C6C3800");
        Set('K', "666C7870786C6600");
        Set('L', "6060606060607E00");
        Set('M', "63777F6B63636300");
        Set('N', "66767E7E6E666600");
        Set('O', "3C66666666663C00");
        Set('P', "7C66667C60606000");
        Set('Q', "3C6666666C363C00");
        Set('R', "7C66667C786C6600");
        Set('S', "3C66603C06663C00");
        Set('T', "7E18181818181800");
        Set('U', "6666666666663C00");
        Set('V', "66666666663C1800");
        Set('W', "6363636B7F776300");
        Set('X', "66663C183C666600");
        Set('Y', "6666663C18181800");
        Set('Z', "7E060C1830607E00");
        Set('[', "3C30303030303C00");
        Set('\\', "8040201008040200");
        Set(']', "3C0C0C0C0C0C3C00");
        Set('^', "183C660000000000");
        Set('_', "00000000000000FF");
        Set('`', "30180C0000000000");
        Set('a', "00003C063E663E00");
        Set('b', "60607C6666667C00");
        Set('c', "00003C6060603C00");
        Set('d', "06063E6666663E00");
        Set('e', "00003C667E603C00");
        Set('f', "1C307C3030303000");
        Set('g', "00003E66663E063C");
        Set('h', "60607C6666666600");
        Set('i', "1800381818183C00");
        Set('j', "0C000C0C0C0C6C38");
        Set('k', "6060666C786C6600");
        Set('l', "3818181818183C00");
        Set('m', "0000667F7F6B6300");
        Set('n', "00007C6666666600");
        Set('o', "00003C6666663C00");
        Set('p', "00007C66667C6060");
        Set('q', "00003E66663E0606");
        Set('r', "00006C7660606000");
        Set('s', "00003E603C067C00");
        Set('t', "30307C3030301C00");
        Set('u', "0000666666663E00");
        Set('v', "00006666663C1800");
        Set('w', "0000636B7F3E3600");
        Set('x', "0000663C183C6600");
        Set('y', "00006666663E063C");
        Set('z', "00007E0C18307E00");
        Set('{', "1C30306030301C00");
        Set('|', "1818181818181800");
        Set('}', "380C0C060C0C3800");
        Set('~', "0000324C00000000");
        return glyphs;
    }

    /// <summary>
    /// Initialized on first use of the type; callers index a character as Glyphs[c - 32] and read
    /// eight bytes, one per pixel row.
    /// </summary>
    public static readonly byte[][] Glyphs = Build();
}
