namespace DorroRen.Services;

/// <summary>Fleet-code helpers: dash-lookalike folding and masking. Pure functions.</summary>
public static class CodeNormalization
{
    // Any of these dash lookalikes folds to ASCII "-" (U+2010 … U+FF0D).
    private static readonly HashSet<char> DashLookalikes = new()
    {
        '‐', '‑', '‒', '–', '—', '―', '−', '﹘', '﹣', '－',
    };

    public static string FoldDashes(string? s)
    {
        // Null comes back as an empty string; an empty string is returned unchanged.
        if (string.IsNullOrEmpty(s))
            return s ?? "";
        var chars = s.ToCharArray();
        // Each character maps one-to-one, so the length never changes and character positions stay
        // the same.
        for (var i = 0; i < chars.Length; i++)
            if (DashLookalikes.Contains(chars[i]))
                chars[i] = '-';
        return new string(chars);
    }

    public static string Mask(string code)
    {
        if (string.IsNullOrEmpty(code)) return "-none-";
        // The last four characters stay visible: "ABCD-EFGH-IJKL" becomes ten dots followed by
        // "IJKL". A code of four or fewer characters is shown in full.
        var tail = code.Length >= 4 ? code[^4..] : code;
        return new string('•', Math.Max(0, code.Length - 4)) + tail;
    }
}
