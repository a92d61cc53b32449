using System.Text.RegularExpressions;

namespace BrinoRex.DeployCenter.Application;

public static class SensitiveTextSanitizer
{
    // name=value or name: value, where the name mentions a password, secret, token, key or credential;
    // the value becomes *** (a quoted one whole, up to its closing quote), so text that is already redacted stays as it is.
    // A match starts only where a run of name characters starts, so the time grows in step with the text.
    private static readonly Regex SensitiveAssignment = new(
        @"(?<![\w.-])(?<name>[\w.-]*(?:password|passwd|pwd|secret|token|api[_-]?key|access[_-]?key|private[_-]?key|credential)[\w.-]*[""']?\s*[:=]\s*)(?:(?<quote>[""'])(?:(?!\k<quote>).)*\k<quote>?|[^\s,;&""'}]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? RedactSensitiveAssignments(string? text)
        => text is null ? null : SensitiveAssignment.Replace(text, "${name}${quote}***${quote}");
}
