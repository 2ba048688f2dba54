/*
 * Runs the worker src/uninstall.ps1 as the run page does, with the switches ShowRun builds for each
 * choice, under PowerShell 7 from the tool manifest. Each test lays a fake install under a temp
 * folder (the environment folders the worker reads, and the state of the Windows tool stand-ins in
 * stubs/, which go first on PATH), then checks the lines, the exit code and what is left.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

/// <summary>
/// Each test builds a fake install in its own temp folder with Install and Put, runs the worker
/// through Run with one choice's switches, and then checks the exit code, the output lines and
/// which paths Left still finds. Output lines take the form KIND|text, where KIND is STEP, OK,
/// INFO, WARN or ERR. xUnit makes a new instance for each test, so every test gets a fresh tmp, and
/// Dispose deletes it afterwards. The last test runs nothing: it reads the resource names straight
/// from the built assembly's metadata.
/// </summary>
public sealed class WorkerTests : IDisposable
{
    /// <summary>
    /// Found once for the whole class and shared by all tests; it serves as both the worker's
    /// location and the working directory for dotnet.
    /// </summary>
    private static readonly string Repo = FindRepo();
    private const string Cv = "state/registry/HKLM/SOFTWARE/Microsoft/Windows/CurrentVersion/";
    /// <summary>
    /// These are choice 1's switches: every part of the suite plus the server's data.
    /// </summary>
    private static readonly string[] All = { "-Server", "-Console", "-Streamer", "-DeleteServerData" };
    private static readonly string[] ServerItems = { "ProgramFiles/RalriTra/Server", "state/tasks/CKServer", "state/firewall/CKServer",
        "Public/Desktop/SYLAVIA Support Server.lnk", "ProgramData/Microsoft/Windows/Start Menu/Programs/SYLAVIA Support Server.lnk" };
    /// <summary>
    /// ProgramData/CKSupport belongs to the streamer, so -Streamer must remove it, while -Console
    /// must leave it in place.
    /// </summary>
    private static readonly string[] StreamerItems = { "ProgramFiles/RalriTra/Streamer", "ProgramData/CKSupport", "state/services/CKStreamer",
        "state/tasks/CKStreamer Watchdog", Cv + "Run/CKStreamer", Cv + "Uninstall/CKStreamer", Cv + "Policies/System/SoftwareSASGeneration" };
    /// <summary>
    /// ProgramData/CKServer and AppData/CKSupport are in neither list: -Server keeps the first, and
    /// only -Console or choice 1 removes the second.
    /// </summary>
    private static readonly string[] Everything = ServerItems.Concat(StreamerItems).Append("ProgramData/CKServer").Append("AppData/CKSupport").ToArray();
    private readonly string tmp = Directory.CreateTempSubdirectory("sylavia-").FullName;

    public void Dispose() => Directory.Delete(tmp, true);

    private static string FindRepo()
    {
        // Walks up from the test output folder until an ancestor holds src/uninstall.ps1.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "src", "uninstall.ps1"))) d = d.Parent!;
        return d.FullName;
    }

    private string P(string rel) => Path.Combine(tmp, rel);
    /// <summary>
    /// Items can be folders or files, since registry keys are folders and values are files, so both
    /// kinds count as left.
    /// </summary>
    private bool Left(string rel) => File.Exists(P(rel)) || Directory.Exists(P(rel));
    /// <summary>
    /// Creates the parent folders first, so any depth of path works; the file's text is the stub's
    /// value, for example a service state.
    /// </summary>
    private void Put(string rel, string text = "x") { Directory.CreateDirectory(Path.GetDirectoryName(P(rel))!); File.WriteAllText(P(rel), text); }

    /// <summary>Every part of the suite installed, the streamer's service running.</summary>
    private void Install()
    {
        // Each data folder gets a data.txt containing its own relative path, a few bytes each,
        // which the backup test counts.
        foreach (var d in new[] { "ProgramFiles/RalriTra/Server", "ProgramFiles/RalriTra/Streamer", "ProgramData/CKServer", "ProgramData/CKSupport", "AppData/CKSupport" })
            Put(d + "/data.txt", d);
        // Creates the Uninstall key as a folder holding a value, so the filter below skips it
        // rather than writing it as a file.
        Put(Cv + "Uninstall/CKStreamer/DisplayName");
        // Skips paths that already exist, so Put never tries to write a file over a folder made
        // above; only the service file gets RUNNING.
        foreach (var i in ServerItems.Concat(StreamerItems).Where(i => !Left(i))) Put(i, i.Contains("services") ? "RUNNING" : "x");
    }

    private (int code, List<string> lines) Run(params string[] switches)
    {
        // dotnet runs pwsh as a local tool, which resolves from the repo's tool manifest because
        // the working directory is Repo.
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Repo, RedirectStandardOutput = true, UseShellExecute = false };
        // ArgumentList passes each argument separately, so paths containing spaces or é reach the
        // worker unchanged.
        foreach (var a in new[] { "pwsh", "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(Repo, "src", "uninstall.ps1") }.Concat(switches))
            psi.ArgumentList.Add(a);
        psi.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + psi.Environment["PATH"];
        psi.Environment["STUB_STATE"] = P("state");
        psi.Environment["ProgramFiles"] = P("ProgramFiles"); psi.Environment["ProgramData"] = P("ProgramData");
        psi.Environment["APPDATA"] = P("AppData"); psi.Environment["PUBLIC"] = P("Public");
        using var proc = Process.Start(psi)!;
        // Reads all of stdout before waiting, so a full pipe cannot block the child; empty lines
        // are dropped and any \r is trimmed.
        var lines = proc.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList();
        proc.WaitForExit();
        return (proc.ExitCode, lines);
    }

    [Fact]
    public void Choice1_RemovesEverythingWithItsData()
    {
        Install();
        var (code, lines) = Run(All);
        Assert.Equal(0, code);
        Assert.Equal("OK|All done.", lines[^1]);
        Assert.DoesNotContain(lines, l => l.StartsWith("WARN|") || l.StartsWith("ERR|"));
        Assert.All(Everything, i => Assert.False(Left(i), i));
    }

    [Fact]
    public void Choice2_SavesTheBackupThenRemovesEverything()
    {
        Install();
        // The folder name has a space and a non-ASCII letter, which tests that the path reaches
        // the worker intact.
        var (code, lines) = Run(All.Append("-BackupTo").Append(P("Backups é")).ToArray());
        Assert.Equal(0, code);
        // Assert.Single returns the one matching line, and the slice after the prefix is the zip's
        // path.
        string zip = Assert.Single(lines, l => l.StartsWith("INFO|BACKUP|"))["INFO|BACKUP|".Length..];
        Assert.StartsWith(P("Backups é/SYLAVIA-Support-backup-"), zip);
        // The 3 files are the data.txt files of the three data folders; the program folders are
        // not backed up, and a few bytes round to 0.0 MB.
        Assert.Contains("OK|Backup saved: " + zip + " (3 files, 0.0 MB)", lines);
        using (var z = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "AppData/CKSupport/data.txt", "ProgramData/CKServer/data.txt", "ProgramData/CKSupport/data.txt" },
                         z.Entries.Select(e => e.FullName.Replace('\\', '/')).Order());
        Assert.False(Left("ProgramData/CKServer") || Left("AppData/CKSupport") || Left("ProgramFiles/RalriTra/Streamer"));
    }

    [Fact]
    public void Choice3_RemovesTheServerAndKeepsItsData()
    {
        Install();
        var (code, lines) = Run("-Server");
        Assert.Equal(0, code);
        Assert.Contains("OK|Start-up task, firewall rules and shortcuts removed", lines);
        Assert.All(ServerItems, i => Assert.False(Left(i), i));
        Assert.True(Left("ProgramData/CKServer/data.txt"));
        Assert.All(StreamerItems, i => Assert.True(Left(i), i));
    }

    [Fact]
    public void Choice4_RemovesOnlyTheConsoleSettings()
    {
        Install();
        var (code, lines) = Run("-Console");
        Assert.Equal(0, code);
        Assert.Contains("OK|Removed the console settings (server address and favourites)", lines);
        Assert.False(Left("AppData/CKSupport"));
        Assert.True(Left("ProgramData/CKSupport/data.txt"));
    }

    [Fact]
    public void Choice5_RemovesTheStreamerAndPutsBackCtrlAltDel()
    {
        Install();
        var (code, lines) = Run("-Streamer");
        Assert.Equal(0, code);
        // Comparing the whole list means no backup, server or console lines may appear when only
        // -Streamer is given.
        Assert.Equal(new[] { "STEP|Stopping the programs", "OK|Streamer stopped", "STEP|Removing the streamer from this PC",
                             "OK|Service, watchdog, start-up entry and Apps & features entry removed", "OK|Removed the streamer program", "OK|All done." }, lines);
        Assert.All(StreamerItems, i => Assert.False(Left(i), i));
        Assert.True(Left("AppData/CKSupport") && Left("ProgramFiles/RalriTra/Server"));
    }

    [Fact]
    public void DryRun_StopsAndRemovesNothingButStillSavesTheBackup()
    {
        Install();
        var (code, lines) = Run(All.Concat(new[] { "-BackupTo", P("Backups"), "-DryRun" }).ToArray());
        Assert.Equal(0, code);
        Assert.Contains("INFO|Would stop the streamer service CKStreamer", lines);
        Assert.Contains("INFO|Would remove the service CKStreamer", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("OK|Removed"));
        Assert.All(Everything, i => Assert.True(Left(i), i));
        // The service stub still reads RUNNING, which shows the dry run did not stop it.
        Assert.Equal("RUNNING", File.ReadAllText(P("state/services/CKStreamer")).Trim());
        // The backup is still written even though nothing is removed.
        Assert.Single(Directory.GetFiles(P("Backups"), "*.zip"));
    }

    [Fact]
    public void FailedBackup_ExitsTwoAndRemovesNothing()
    {
        Install();
        // Folder creation at this path fails because a file already sits there; the worker must
        // exit 2 before touching any item.
        Put("taken");   // a file where the backup folder should be
        var (code, lines) = Run(All.Append("-BackupTo").Append(P("taken")).ToArray());
        Assert.Equal(2, code);
        Assert.StartsWith("ERR|The backup failed", lines[^1]);
        Assert.All(Everything, i => Assert.True(Left(i), i));
    }

    [Fact]
    public void NothingInstalled_ExitsZeroWithoutWarnings()
    {
        // No Install here, so tmp is empty; with nothing to save, no BACKUP line should appear.
        var (code, lines) = Run(All.Append("-BackupTo").Append(P("Backups")).ToArray());
        Assert.Equal(0, code);
        Assert.DoesNotContain(lines, l => l.StartsWith("WARN|") || l.StartsWith("ERR|") || l.StartsWith("INFO|BACKUP|"));
        Assert.Equal("OK|All done.", lines[^1]);
    }

    [Fact]
    public void ItemThatCannotBeRemoved_IsAWarningAndExitsOne()
    {
        Install();
        // Lists, one per line and relative to state, the items the stubs refuse to remove.
        Put("state/denied", "services/CKStreamer\n");
        var (code, lines) = Run("-Streamer");
        Assert.Equal(1, code);
        Assert.Equal("WARN|Could not remove the service CKStreamer", Assert.Single(lines, l => l.StartsWith("WARN|")));
        Assert.DoesNotContain("OK|All done.", lines);
        // The other removals still go ahead after the refused one.
        Assert.False(Left("ProgramFiles/RalriTra/Streamer") || Left("state/tasks/CKStreamer Watchdog"));
    }

    /// <summary>Logo() and ShowRun read these resources by name; without the logo no page opens.</summary>
    [Fact]
    public void BuiltWindow_EmbedsTheLogoAndTheWorkerUnderTheNamesItReads()
    {
        // Takes the newest Uninstaller.dll under any build configuration or target folder.
        string dll = Directory.GetFiles(Path.Combine(Repo, "src", "bin"), "Uninstaller.dll", SearchOption.AllDirectories)
                              .OrderByDescending(File.GetLastWriteTimeUtc).First();
        using var pe = new PEReader(File.OpenRead(dll));
        var md = pe.GetMetadataReader();
        // Reads the manifest resource names from metadata without loading the assembly.
        var names = md.ManifestResources.Select(h => md.GetString(md.GetManifestResource(h).Name)).ToList();
        Assert.Contains("app-logo.png", names);
        Assert.Contains("uninstall.ps1", names);
    }
}
