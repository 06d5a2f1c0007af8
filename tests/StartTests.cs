/*
 * Runs the plug-in against the stubs and checks what a player would see: the printed chests, the
 * config file written or read back, the mod's switch and settings joined from servers. Each
 * process-based run gets the temporary folder as its working directory, so the relative
 * BepInEx/config path lands there. A test sets up its config before starting the run. Output is
 * compared with "\n" endings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using Xunit;

// Each test runs the built start as its own process in a new empty folder, as a player would,
// but the last, which joins a server after the prefabs are registered, as the game does.
public class StartTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it with everything the run wrote.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The file name is the plug-in's GUID plus ".cfg", which is where BaseUnityPlugin puts its
    /// config relative to the working directory.
    /// </summary>
    private string ConfigPath => Path.Combine(folder, "BepInEx", "config", "cynerel.MOARChests.cfg");

    /// <summary>
    /// Server file names are passed as given, so relative names resolve against the folder, which
    /// is the child's working directory.
    /// </summary>
    private string Run(params string[] servers)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (var server in servers)
        {
            start.ArgumentList.Add(server);
        }
        using var process = Process.Start(start);
        // Reading all output before WaitForExit keeps the child from stalling on a full output
        // pipe. A non-zero exit fails the test before any output is checked.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    private void WriteConfig(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, text);
    }

    [Fact]
    public void NewFolderShowsTheFourChestsAndWritesTheirConfig()
    {
        Assert.Equal(
            "Hammer > Crafting > Strong Chest: 15 FineWood, 20 IronNails, 2 BlackMetal, 2 Tar; 6 rows\n" +
            "Hammer > Crafting > Steel Chest: 15 FineWood, 5 Silver, 2 BlackMetal, 2 Tar; 8 rows\n" +
            "Hammer > Crafting > Prince's Chest: 15 FineWood, 25 Coins, 2 BlackMetal, 2 Tar; 10 rows\n" +
            "Hammer > Crafting > King's Chest: 15 FineWood, 50 Coins, 2 BlackMetal, 2 Tar; 12 rows\n",
            Run());
        var config = File.ReadAllText(ConfigPath);
        Assert.Matches(@"\[1 MOAR Chests\]\s+## Enable's this mod\s+Enable = True", config);
        Assert.Matches(@"\[1.1 Strong Chest\]\s+## Strong Chest\s+Number of Rows = 6", config);
        Assert.Matches(@"\[1.2 Steel Chest\]\s+## Steel Chest\s+Number of Rows = 8", config);
        Assert.Matches(@"\[1.3 Princes Chest\]\s+## Princes Chest\s+Number of Rows = 10", config);
        Assert.Matches(@"\[1.4 Kings Chest\]\s+## Kings Chest\s+Number of Rows = 12", config);
    }

    [Fact]
    public void EditedRowsAreReadBackAndAValueThatDoesNotConvertLeavesTheBundlesRows()
    {
        // "ten" does not convert to int, so Bind throws for the Prince's chest. The expected
        // output shows that both it and the King's chest keep 4 rows.
        WriteConfig("[1.1 Strong Chest]\nNumber of Rows = 3\n[1.3 Princes Chest]\nNumber of Rows = ten\n");
        var output = Run();
        Assert.Contains("[Warning:MOAR Chests] Exception caught while adding configuration values for MOAR Chests: System.FormatException", output);
        Assert.Contains("[Warning:MOAR Chests] Exception caught while updating chests for MOAR Chests", output);
        Assert.Matches("Strong Chest: .*; 3 rows\n.*Steel Chest: .*; 8 rows\n.*Prince's Chest: .*; 4 rows\n.*King's Chest: .*; 4 rows\n$", output);
        // No entry was created for that key, so saving writes back the file's own text unchanged.
        Assert.Contains("Number of Rows = ten", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void DisabledModAddsNoPiece()
    {
        WriteConfig("[1 MOAR Chests]\nEnable = false\n");
        // The whole output must be this one line, so no chest may be printed.
        Assert.Equal("[Message:MOAR Chests] Mod has been Disabled\n", Run());
    }

    [Fact]
    public void JoinedServersAdminOnlySettingsWinAndEachSyncIsLogged()
    {
        File.WriteAllText(Path.Combine(folder, "first.cfg"), "[1.2 Steel Chest]\nNumber of Rows = 20\n");
        File.WriteAllText(Path.Combine(folder, "second.cfg"), "[1.4 Kings Chest]\nNumber of Rows = 2\n");
        // The servers are joined in argument order. Only the first join counts as the initial
        // sync, and each one applies its own admin-only value.
        var output = Run("first.cfg", "second.cfg");
        Assert.StartsWith(
            "[Message:Jotunn] Initial Config sync event received for MOAR Chests\n" +
            "[Message:Jotunn] Config sync event received for MOAR Chests\n", output);
        Assert.Matches("Steel Chest: .*; 20 rows\n.*\n.*King's Chest: .*; 2 rows\n$", output);
        var config = File.ReadAllText(ConfigPath);
        Assert.Matches(@"\[1.2 Steel Chest\]\s+## Steel Chest\s+Number of Rows = 20", config);
        // The trailing \s keeps a value such as 20 from also matching 2.
        Assert.Matches(@"\[1.4 Kings Chest\]\s+## Kings Chest\s+Number of Rows = 2\s", config);
    }

    [Fact]
    public void ServersRowsReachTheChestsWhenItsSyncComesAfterTheirRegistration()
    {
        // This changes the directory of the whole test process, so the plug-in's relative config
        // path resolves inside the folder.
        Directory.SetCurrentDirectory(folder);
        File.WriteAllText("server.cfg", "[1.2 Steel Chest]\nNumber of Rows = 20\n");
        Chainloader.LoadPlugins(Assembly.Load("MOARChests"));
        PrefabManager.RegisterPrefabs();
        SynchronizationManager.JoinServer("server.cfg");
        // GetPrefab finds the chest among the added pieces by its prefab name.
        Assert.Equal(20, PrefabManager.Instance.GetPrefab("SteelChest_DoD").GetComponent<Container>().m_height);
    }
}
