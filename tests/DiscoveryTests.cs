/*
 * Tests game discovery against real processes that only look like Java games. The constructor
 * writes a shell script named java.exe into a fresh temp folder, Start runs it with the given
 * arguments, and Dispose kills whatever is still running and deletes the folder. Log places a
 * latest.log that names an account under a game folder, with a chosen write time. The tests either
 * call GameDiscovery.Read in-process, or run the assembly under mono and read one JSON reply from
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Only the JSON key games is read; the lowercase name is what lets JavaScriptSerializer match that
/// key.
/// </summary>
public class Reply { public GameWindow[] games { get; set; } }
/// <summary>
/// Starts stand-in game processes, a script named java.exe that waits on its input, and ends
/// them afterwards; tests of one class run one after another.
/// </summary>
public class DiscoveryTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly List<Process> started = new List<Process>();
    public DiscoveryTests()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "java.exe"), "#!/bin/sh\nread x\n");
        Process.Start("chmod", "+x " + Path.Combine(folder, "java.exe")).WaitForExit();
    }
    public void Dispose()
    {
        foreach (Process process in started)
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
        Directory.Delete(folder, true);
    }
    int Start(string arguments)
    {
        Process process = Process.Start(new ProcessStartInfo(Path.Combine(folder, "java.exe"), arguments) { UseShellExecute = false, RedirectStandardInput = true });
        started.Add(process);
        // Each match is made on /proc/<pid>/comm, so this waits up to 5000 ms for the name to
        // become java.exe before the test goes on.
        SpinWait.SpinUntil(() => File.ReadAllText("/proc/" + process.Id + "/comm") == "java.exe\n", 5000);
        return process.Id;
    }
    static void Log(string directory, DateTime written)
    {
        string path = Path.Combine(directory, "logs", "latest.log");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "[main/INFO]: Setting user: Alex\n");
        // Setting the write time lets a test make a log older than the processes that would use
        // it.
        File.SetLastWriteTimeUtc(path, written);
    }
    [Fact]
    public void WorkerListsClientsAndNoServer()
    {
        // The space in the folder name makes the stub quote this argument when it rebuilds the
        // command line, so the quoted form of --gameDir is covered.
        string vanilla = Path.Combine(folder, "A B");
        int client = Start("net.minecraft.client.main.Main --version 1.20.1 --gameDir \"" + vanilla + "\"");
        Log(vanilla, DateTime.UtcNow);
        int fabric = Start("net.fabricmc.loader.impl.launch.knot.KnotClient --username Steve --version \"1.20.1 Fabric\"");
        int server = Start("net.minecraft.server.Main --version 1.20.1 --gameDir " + folder);
        using (Process worker = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(GameDiscovery).Assembly.Location + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
        {
            // An empty line asks the worker for one reply; closing its input afterwards must let
            // it exit within 5 seconds.
            worker.StandardInput.WriteLine();
            Dictionary<int, GameWindow> games = new JavaScriptSerializer().Deserialize<Reply>(worker.StandardOutput.ReadLine()).games.ToDictionary(game => game.pid);
            worker.StandardInput.Close();
            Assert.True(worker.WaitForExit(5000));
            Assert.Equal(new[] { "1.20.1", vanilla, "Alex" }, new[] { games[client].version, games[client].directory, games[client].account });
            Assert.Equal(new[] { "1.20.1 Fabric", "Steve" }, new[] { games[fabric].version, games[fabric].account });
            // A server main class must not be listed, even though it runs as java.exe.
            Assert.False(games.ContainsKey(server));
        }
    }
    [Fact]
    public void PrismFolderAndLaunchTarget()
    {
        string instance = Path.Combine(folder, "instance");
        Directory.CreateDirectory(Path.Combine(instance, ".minecraft"));
        // With no --gameDir, the expected folder is the instance path taken from
        // -Djava.library.path with .minecraft appended.
        int forge = Start("-Djava.library.path=" + instance + "/natives org.prismlauncher.EntryPoint --launchTarget forgeclient");
        int forgeServer = Start("net.minecraft.client.main.Main --launchTarget forgeserver");
        GameWindow[] games = GameDiscovery.Read();
        Assert.Equal(Path.Combine(instance, ".minecraft"), games.Single(game => game.pid == forge).directory);
        // A forgeserver launch target excludes the process, even with the client main class.
        Assert.DoesNotContain(games, game => game.pid == forgeServer);
    }
    [Fact]
    public void NoAccountFromOldOrSharedLog()
    {
        string old = Path.Combine(folder, "old"), shared = Path.Combine(folder, "shared");
        // This log is written a minute before the process starts, so it counts as old.
        Log(old, DateTime.UtcNow.AddMinutes(-1));
        int[] pids = { Start("net.minecraft.client.main.Main --gameDir " + old), Start("net.minecraft.client.main.Main --gameDir " + shared), Start("net.minecraft.client.main.Main --gameDir " + shared) };
        // Two processes share this folder, and its log is newer than both; all three processes are
        // expected to show an empty account.
        Log(shared, DateTime.UtcNow);
        Assert.Equal(new[] { "", "", "" }, GameDiscovery.Read().Where(game => pids.Contains(game.pid)).Select(game => game.account));
    }
}
