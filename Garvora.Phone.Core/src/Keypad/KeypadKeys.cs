namespace Garvora.Phone.Keypad;

/// <summary>The phone keypad: its twelve keys in order, the letters under each, and which characters are DTMF tones.</summary>
public static class KeypadKeys
{
    /// <summary>Keys row by row: 1 2 3 / 4 5 6 / 7 8 9 / * 0 #.</summary>
    public static IReadOnlyList<char> All { get; } = ['1', '2', '3', '4', '5', '6', '7', '8', '9', '*', '0', '#'];

    /// <summary>The letters printed under a key ("ABC" under 2, "+" under 0), empty for the others.</summary>
    public static string Letters(char key) => key switch
    {
        '2' => "ABC", '3' => "DEF", '4' => "GHI", '5' => "JKL", '6' => "MNO",
        '7' => "PQRS", '8' => "TUV", '9' => "WXYZ", '0' => "+",
        _ => "",
    };

    /// <summary>A character the call can send as a tone: 0–9, *, #, A–D.</summary>
    public static bool IsDtmf(char c) => c is >= '0' and <= '9' or '*' or '#' or >= 'A' and <= 'D' or >= 'a' and <= 'd';
}
