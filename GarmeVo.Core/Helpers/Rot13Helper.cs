namespace GarmeVo.Core.Helpers;

/// <summary>
/// Windows stores the value names under Explorer's UserAssist key in ROT13; this reads them back
/// as plain paths.
/// </summary>
public static class Rot13Helper
{
    public static string Decode(string value)
    {
        var chars = value.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c is >= 'a' and <= 'z') chars[i] = (char)('a' + (c - 'a' + 13) % 26);
            else if (c is >= 'A' and <= 'Z') chars[i] = (char)('A' + (c - 'A' + 13) % 26);
        }
        return new string(chars);
    }
}
