namespace RalvaTec.Local.Storage;

/// <summary>Interpretation of a search string before it becomes a query.</summary>
public static class IdentifierSearch
{
    /// <summary>
    /// The ticket number inside a <c>#42</c>-style search, if the text is one.
    /// </summary>
    public static bool Number(string text, out long number)
    {
        string value = text.Trim();
        number = 0;

        if (!value.StartsWith('#'))
        {
            return false;
        }

        // The digit check rejects signs and inner spaces that long.TryParse would otherwise
        // accept.
        if (value.Length > 1
            && value[1..].All(char.IsAsciiDigit)
            && long.TryParse(value.AsSpan(1), out long parsed)
            && parsed > 0)
        {
            number = parsed;
        }

        // Any text starting with '#' returns true; "#", "#0", "#abc" or an overflowing number
        // leave the number at zero.
        return true;
    }
}
