using System.Text.RegularExpressions;

namespace BrinoRex.DeployCenter.Application;

public static class SensitiveTextSanitizer
{
    // name=value or name: value, where the name mentions a password, secret, token, key or credential;
    // the value (quoted or not) becomes ***, so text that is already redacted stays as it is.
    private static readonly Regex SensitiveAssignment = new(
        @"(?<name>[\w.-]*(?:password|passwd|pwd|secret|token|api[_-]?key|access[_-]?key|private[_-]?key|credential)[\w.-]*[""']?\s*[:=]\s*[""']?)[^\s,;&""'}]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? RedactSensitiveAssignments(string? text)
        => text is null ? null : SensitiveAssignment.Replace(text, "${name}***");
}
