// Stand-in for ToolGood.Words.FirstPinyin (not served): the one call ZenraTix makes,
// the first pinyin letter of each Chinese character, worked out from the GB2312 level-1
// table, whose characters are laid out in pinyin order.
using System.Text;

namespace ToolGood.Words.FirstPinyin;

public static class WordsHelper
{
    // First GB2312 code of each initial letter (no words start with I, U or V); the table ends at 0xD7F9.
    private static readonly (int Code, char Letter)[] Starts =
    [
        (0xB0A1, 'A'), (0xB0C5, 'B'), (0xB2C1, 'C'), (0xB4EE, 'D'), (0xB6EA, 'E'), (0xB7A2, 'F'),
        (0xB8C1, 'G'), (0xB9FE, 'H'), (0xBBF7, 'J'), (0xBFA6, 'K'), (0xC0AC, 'L'), (0xC2E8, 'M'),
        (0xC4C3, 'N'), (0xC5B6, 'O'), (0xC5BE, 'P'), (0xC6DA, 'Q'), (0xC8BB, 'R'), (0xC8F6, 'S'),
        (0xCBFA, 'T'), (0xCDDA, 'W'), (0xCEF4, 'X'), (0xD1B9, 'Y'), (0xD4D1, 'Z')
    ];
    private const int TableEnd = 0xD7F9;
    private static readonly Encoding Gb2312;

    static WordsHelper()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Gb2312 = Encoding.GetEncoding(936);
    }

    /// <summary>Each Chinese character becomes its first pinyin letter; other characters stay.</summary>
    public static string GetFirstPinyin(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            result.Append(c < 0x80 ? c : FirstLetter(c));
        }
        return result.ToString();
    }

    private static char FirstLetter(char c)
    {
        byte[] bytes = Gb2312.GetBytes(c.ToString());
        if (bytes.Length != 2) return c;
        int code = bytes[0] << 8 | bytes[1];
        if (code < Starts[0].Code || code > TableEnd) return c;
        char letter = Starts[0].Letter;
        foreach (var (start, candidate) in Starts)
        {
            if (code < start) break;
            letter = candidate;
        }
        return letter;
    }
}
