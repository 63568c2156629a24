using System;
using System.Linq;
using System.Text;

namespace Ixritix.Core.Identity;

/// <summary>
/// A pilot's display name, its rule and its clipping.
///
/// One function, so the name a pilot defines and the name the server keeps cannot
/// be two different strings.
/// </summary>
public static class PilotName
{
    /// The longest legal name, in code points. Clean clips to it; IsValid rejects beyond it.
    public const int MaxCharacters = 20;

    /// Whether `name` is already clean: trimmed, not empty, free of control
    /// characters and no longer than MaxCharacters code points.
    public static bool IsValid(string name) =>
        name is not null
        && name == name.Trim()
        && name.Length > 0
        && !name.Any(char.IsControl)
        && name.EnumerateRunes().Count() <= MaxCharacters;

    /// The first `count` characters of `text`, by Unicode code point.
    ///
    /// Splitting on UTF-16 units would corrupt anything outside the Basic Multilingual
    /// Plane.
    public static string Runes(string text, int count)
    {
        // Math.Max turns a negative count into an empty result, and Take stops at the end of a
        // shorter text.
        return string.Concat(text.EnumerateRunes().Take(Math.Max(0, count)).Select(r => r.ToString()));
    }

    /// `name` brought to `MaxCharacters`, its newline and controls out, trimmed.
    public static string Clean(string name)
    {
        // Null becomes the empty string, which IsValid rejects, so a missing name never passes as
        // clean.
        if (name is null) return "";
        // Only the first 128 code points are examined, which bounds the work on oversized input.
        // Trimming before the clip lets leading spaces not count toward the limit. The final
        // TrimEnd removes a space the clip can leave at the end, so "a" plus twenty spaces plus
        // "b" ends up as "a".
        return Runes(string.Concat(name.EnumerateRunes().Take(128)
                .Where(r => !Rune.IsControl(r))
                .Select(r => r.ToString())).Trim(), MaxCharacters)
            .TrimEnd();
    }
}
