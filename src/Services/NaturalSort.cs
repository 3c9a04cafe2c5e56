namespace LookAtThis.Services;

/// <summary>
/// Orders names the way a person counts rather than the way a character table does, so that a
/// series shot as "img2", "img10" plays in that order and not "img10" first.
/// </summary>
public sealed class NaturalSort : IComparer<string>
{
    public static readonly NaturalSort Instance = new();

    /// <summary>
    /// Walks both names side by side: a run of digits against a run of digits compares by value
    /// ("img2" before "img10", "a007" level with "a7"), anything else one character at a time,
    /// ignoring case ("Beach" level with "beach"). Null sorts before any name.
    /// </summary>
    public int Compare(string? x, string? y)
    {
        if (x is null || y is null)
            return x is null ? (y is null ? 0 : -1) : 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int runX = i, runY = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;

                // Without their leading zeros, the longer run is the larger number, and runs of
                // one length compare digit by digit: "0100" against "99" is 100 against 99, so
                // numbers of any length compare without parsing.
                var digitsX = x.AsSpan(runX, i - runX).TrimStart('0');
                var digitsY = y.AsSpan(runY, j - runY).TrimStart('0');
                int byValue = digitsX.Length != digitsY.Length
                    ? digitsX.Length.CompareTo(digitsY.Length)
                    : digitsX.SequenceCompareTo(digitsY);
                if (byValue != 0)
                    return byValue;
            }
            else
            {
                int byLetter = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (byLetter != 0)
                    return byLetter;
                i++;
                j++;
            }
        }

        // One name is a prefix of the other: the shorter comes first ("img" before "img2").
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
