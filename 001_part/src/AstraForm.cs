using System.Text.RegularExpressions;

public static class AstraForm
{
    /// <summary>
    /// Returns the value after "--name" in a Java command line, bare or in double quotes, or "".
    /// </summary>
    public static string ReadOption(string line, string name)
    {
        Match match = Regex.Match(line, "(?:^|\\s)--" + Regex.Escape(name) + "\\s+(?:\"([^\"]*)\"|(\\S+))");
        return match.Groups[1].Value + match.Groups[2].Value;
    }
}
