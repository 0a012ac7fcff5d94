/*
 * Finds running Minecraft Java clients on Windows. It queries WMI for java.exe and javaw.exe,
 * drops servers, and keeps processes whose command line names a client entry point or whose main
 * window title starts with Minecraft. Version, instance directory and account come from
 * command-line options first, then from the window title, a Prism natives path and the instance's
 * latest.log. Names read from logs are cached across calls to Read and pruned once their process
 * is gone. RunWorker answers each stdin line with one JSON snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class GameDiscovery
{
    /// <summary>
    /// Keyed by GameWindow.id, so a reused pid with a new creation time gets no stale name. Only
    /// names read from logs are stored.
    /// </summary>
    static readonly Dictionary<string, string> accounts = new Dictionary<string, string>();
    /// <summary>
    /// Uses the gameDir option if it is set. Otherwise only Prism launches are resolved: a rooted
    /// library path ending in a natives folder, such as inst\natives, yields inst\.minecraft if it
    /// exists, else inst\minecraft.
    /// </summary>
    static string InstanceDirectory(string line)
    {
        string option = AstraForm.ReadOption(line, "gameDir");
        if (!String.IsNullOrEmpty(option)) return option;
        if (!line.Contains("org.prismlauncher.EntryPoint")) return "";
        // The alternatives cover a fully quoted argument, a quoted value and a bare value. At most
        // one group captures, so joining all three gives the path.
        Match match = Regex.Match(line, "(?:^|\\s)(?:\"-Djava\\.library\\.path=([^\"]*)\"|-Djava\\.library\\.path=\"([^\"]*)\"|-Djava\\.library\\.path=(\\S+))");
        string path = match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value;
        // Trailing separators are trimmed so GetFileName does not return an empty string.
        if (!Path.IsPathRooted(path) || !String.Equals(Path.GetFileName(path.TrimEnd('\\', '/')), "natives", StringComparison.OrdinalIgnoreCase)) return "";
        string prismDirectory = Path.GetDirectoryName(path.TrimEnd('\\', '/'));
        foreach (string name in new string[] { ".minecraft", "minecraft" })
        {
            string candidate = Path.Combine(prismDirectory, name);
            if (Directory.Exists(candidate)) return candidate;
        }
        return "";
    }
    internal static string AccountFromLog(string directory, DateTime started)
    {
        if (String.IsNullOrEmpty(directory) || !Path.IsPathRooted(directory)) return "";
        try
        {
            string path = Path.Combine(directory, "logs", "latest.log");
            // A log last written more than 5 seconds before the process started belongs to an
            // earlier run.
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < started.AddSeconds(-5)) return "";
            // The share flags let the read proceed while the running game still holds the log
            // open.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Only the first 512 KiB is read. The loop is needed because Read may return fewer
                // bytes than asked.
                byte[] bytes = new byte[(int)Math.Min(512 * 1024, stream.Length)];
                int offset = 0;
                int count;
                while (offset < bytes.Length && (count = stream.Read(bytes, offset, bytes.Length - offset)) > 0) offset += count;
                // Takes the first name of 1 to 16 letters, digits or underscores that is followed
                // by whitespace or the end of the text.
                return Regex.Match(Encoding.UTF8.GetString(bytes, 0, offset), "Setting user: ([A-Za-z0-9_]{1,16})(?:\\s|$)").Groups[1].Value;
            }
        }
        catch { return ""; }
    }
    public static GameWindow[] Read()
    {
        List<GameWindow> found = new List<GameWindow>();
        using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine, CreationDate FROM Win32_Process WHERE Name='javaw.exe' OR Name='java.exe'"))
        {
            searcher.Options.Timeout = TimeSpan.FromSeconds(3);
            using (var objects = searcher.Get())
            foreach (ManagementObject item in objects)
            using (item)
            {
                int pid = Convert.ToInt32(item["ProcessId"]);
                string line = Convert.ToString(item["CommandLine"]);
                bool server = Regex.IsMatch(line, "(?:^|\\s)\"?(?:net\\.minecraft\\.server\\.Main|net\\.fabricmc\\.loader\\.(?:impl\\.)?launch\\.knot\\.KnotServer)\"?(?:\\s|$)", RegexOptions.IgnoreCase);
                server = server || AstraForm.ReadOption(line, "launchTarget").IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0;
                // Servers are dropped by their main class or by a launchTarget containing
                // "server".
                if (server) continue;
                string title;
                bool hasWindow;
                try
                {
                    using (Process process = Process.GetProcessById(pid))
                    {
                        title = process.MainWindowTitle;
                        hasWindow = process.MainWindowHandle != IntPtr.Zero;
                    }
                }
                catch (ArgumentException) { continue; }
                catch (InvalidOperationException) { continue; }
                catch (Win32Exception) { continue; }
                // Forge and NeoForge clients are recognised by launchTarget, with an optional dev
                // suffix.
                bool client = Regex.IsMatch(line, "(?:^|\\s)\"?(?:net\\.minecraft\\.client\\.main\\.Main|net\\.fabricmc\\.loader\\.(?:impl\\.)?launch\\.knot\\.KnotClient)\"?(?:\\s|$)", RegexOptions.IgnoreCase) || Regex.IsMatch(AstraForm.ReadOption(line, "launchTarget"), "^(?:forge|neoforge)client(?:dev)?$", RegexOptions.IgnoreCase);
                // Without a known client entry point, the process needs a main window whose title
                // starts with Minecraft, with an optional asterisk.
                if (!client && (!hasWindow || !Regex.IsMatch(title, "^Minecraft\\*?(?:\\s|$)", RegexOptions.IgnoreCase))) continue;
                string version = AstraForm.ReadOption(line, "version");
                // A title of "Minecraft* 1.20.1" gives the version 1.20.1.
                if (version.Length == 0) version = Regex.Match(title, "Minecraft\\*?\\s+(\\d+\\.\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase).Groups[1].Value;
                found.Add(new GameWindow { id = pid + "-" + ManagementDateTimeConverter.ToDateTime(Convert.ToString(item["CreationDate"])).ToUniversalTime().Ticks, pid = pid, title = String.IsNullOrEmpty(title) ? "Minecraft Java" : title, version = version, directory = InstanceDirectory(line), account = AstraForm.ReadOption(line, "username"), minecraft = true });
            }
        }
        // This runs as a second pass because the shared-directory check below needs the full list.
        foreach (GameWindow game in found)
        {
            if (!String.IsNullOrEmpty(game.account)) continue;
            string remembered;
            if (accounts.TryGetValue(game.id, out remembered)) { game.account = remembered; continue; }
            if (String.IsNullOrEmpty(game.directory)) continue;
            // If two games share a directory, their latest.log cannot be attributed to either one.
            if (found.Count(other => String.Equals(other.directory, game.directory, StringComparison.OrdinalIgnoreCase)) != 1) continue;
            long launchTicks;
            // The launch time is recovered from the ticks after the hyphen in id.
            if (!Int64.TryParse(game.id.Substring(game.id.IndexOf('-') + 1), out launchTicks)) continue;
            game.account = AccountFromLog(game.directory, new DateTime(launchTicks, DateTimeKind.Utc));
            if (!String.IsNullOrEmpty(game.account)) accounts[game.id] = game.account;
        }
        // ToArray copies the stale keys so that removing them does not modify the dictionary while
        // it is being enumerated.
        foreach (string id in accounts.Keys.Where(id => !found.Any(game => game.id == id)).ToArray()) accounts.Remove(id);
        return found.OrderBy(w => w.pid).ToArray();
    }
    /// <summary>
    /// Every stdin line, whatever its content, triggers one Read and one JSON line, and end of
    /// input stops the loop. Failures still produce exactly one reply line per request.
    /// </summary>
    public static void RunWorker()
    {
        // The writer has no byte-order mark and flushes automatically, so each reply reaches the
        // reader at once.
        StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        while (Console.ReadLine() != null)
        {
            try { output.WriteLine(serializer.Serialize(new { games = Read(), denied = false })); }
            catch { output.WriteLine("{\"error\":true}"); }
        }
    }
}
