using System.Globalization;

namespace aichat.Services;

public static class TextSanitizer
{
    /// <summary>
    /// Trims whitespace and non-printable characters (control and format characters, such as a
    /// zero-width space) from both ends; the text inside stays as it is.
    /// </summary>
    public static string TrimNonPrintable(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        int start = 0, end = text.Length;
        while (start < end && IsTrimmed(text[start])) start++;
        while (end > start && IsTrimmed(text[end - 1])) end--;
        return text[start..end];
    }

    private static bool IsTrimmed(char c) =>
        char.IsWhiteSpace(c) || char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format;
}
