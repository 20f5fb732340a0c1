/*
 * Normalises, checks and formats the two kinds of join codes, and creates, shows and compares the
 * eight-character one-time session passwords.
 */
#nullable enable

using System;
using System.Linq;
using System.Security.Cryptography;

namespace CysaLix;

/// <summary>Session codes are six letters ("ABC-DEF"), device IDs nine digits ("123 456 789").</summary>
public static class IDFormat
{
    /// <summary>
    /// Drops every non-alphanumeric character and upper-cases the rest: "a-b c1" becomes "ABC1".
    /// </summary>
    public static string Raw(string? text)
        => new((text ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static bool IsDevice(string? text)
    {
        var raw = Raw(text);
        return raw.Length > 0 && raw.All(char.IsAsciiDigit);
    }

    public static bool IsWhole(string? text)
    {
        var raw = Raw(text);
        // A device ID must not start with 0; "ab c-d ef" passes as a session code.
        return raw.Length == 6 && raw.All(char.IsAsciiLetter) || raw.Length == 9 && IsDevice(raw) && raw[0] != '0';
    }

    /// <summary>
    /// Digits are grouped by threes ("123456789" gives "123 456 789", "12345" gives "123 45");
    /// other text gets a dash after the third character.
    /// </summary>
    public static string Format(string? text)
    {
        var raw = Raw(text);
        if (IsDevice(raw))
            return string.Join(" ", raw.Chunk(3).Select(part => new string(part)));
        return raw.Length > 3 ? raw[..3] + "-" + raw[3..] : raw;
    }
}

public static class OneTimePassword
{
    /// <summary>
    /// Lowercase letters and digits without i, l, o, 0 and 1.
    /// </summary>
    private const string Alphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    public static string Generate() => RandomNumberGenerator.GetString(Alphabet, 8);

    /// <summary>
    /// "abcdefgh" shows as "abcd-efgh".
    /// </summary>
    public static string Display(string password) => string.Join("-", password.Chunk(4).Select(part => new string(part)));

    /// <summary>
    /// Ignores case, dashes and spaces; an empty expected password never matches.
    /// </summary>
    public static bool Matches(string expected, string given)
        => expected.Length > 0 && Clean(expected) == Clean(given);

    private static string Clean(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
