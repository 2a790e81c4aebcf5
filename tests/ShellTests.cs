/*
 * Calls the static Shell members directly in the test process, steering them through USERPROFILE,
 * LOCALAPPDATA and WAKEEL_DATA_ROOT; the tests can share these process-wide variables only because
 * the assembly disables parallel tests. Old is the data root under LOCALAPPDATA and Mine the one
 * under USERPROFILE, and the tests place data in one, both or neither to see which root wins and
 * how a move behaves.
 */
using System;
using System.IO;
using Xunit;

/// The rules of Shell.cs that the jobs rest on, called in this process with its own settings.
public class ShellTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "wakeel-shell-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own home folder and
    /// no data root override.
    /// </summary>
    public ShellTests()
    {
        Environment.SetEnvironmentVariable("USERPROFILE", home);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(home, "local"));
        Environment.SetEnvironmentVariable("WAKEEL_DATA_ROOT", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WAKEEL_DATA_ROOT", null);
        // Each test must create the home folder, or this recursive delete throws.
        Directory.Delete(home, true);
    }

    string Old { get { return Path.Combine(home, "local/Wakeel"); } }
    string Mine { get { return Path.Combine(home, "Wakeel"); } }

    static void Db(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // The file holds its own root path, so a later read tells which folder a db.json came
        // from.
        File.WriteAllText(Path.Combine(root, "data/db.json"), root);
    }

    [Fact]
    public void MoveOldData()
    {
        Directory.CreateDirectory(home);
        Assert.Null(Shell.MoveOldData());

        Db(Old);
        Environment.SetEnvironmentVariable("WAKEEL_DATA_ROOT", Path.Combine(home, "given"));
        Assert.Null(Shell.MoveOldData());
        Assert.True(File.Exists(Path.Combine(Old, "data/db.json")));
        Environment.SetEnvironmentVariable("WAKEEL_DATA_ROOT", null);

        Db(Mine);
        // With a db.json in both roots nothing is moved, both files keep their contents, and a
        // message starting with Data in use comes back.
        Assert.StartsWith("Data in use", Shell.MoveOldData());
        Assert.Equal(Old, File.ReadAllText(Path.Combine(Old, "data/db.json")));
        Assert.Equal(Mine, File.ReadAllText(Path.Combine(Mine, "data/db.json")));

        Directory.Delete(Mine, true);
        Directory.CreateDirectory(Mine);
        Assert.Equal("The office data moved to " + Mine, Shell.MoveOldData());
        Assert.Equal(Old, File.ReadAllText(Path.Combine(Mine, "data/db.json")));
        Assert.False(Directory.Exists(Old));

        // Puts the data back under Old and leaves Mine holding only a logs folder; the move still
        // happens, and that folder is kept under a name starting with Wakeel-unused-.
        Directory.Move(Mine, Old);
        Directory.CreateDirectory(Path.Combine(Mine, "logs"));
        Assert.Equal("The office data moved to " + Mine, Shell.MoveOldData());
        Assert.True(Directory.Exists(Path.Combine(Directory.GetDirectories(home, "Wakeel-unused-*")[0], "logs")));
    }

    [Fact]
    public void DataRoot()
    {
        Db(Old);
        Assert.Equal(Old, Shell.DataRoot);
        Db(Mine);
        // Mine wins once it has a db.json, and the variable set below overrides both.
        Assert.Equal(Mine, Shell.DataRoot);
        Environment.SetEnvironmentVariable("WAKEEL_DATA_ROOT", Path.Combine(home, "given"));
        Assert.Equal(Path.Combine(home, "given"), Shell.DataRoot);
    }

    [Fact]
    public void Options()
    {
        Directory.CreateDirectory(home);
        Assert.False(Shell.ReadOption(home, "network"));
        Shell.WriteOptions(home, true, false);
        Assert.True(Shell.ReadOption(home, "network"));
        Assert.False(Shell.ReadOption(home, "autostart"));
    }

    [Fact]
    public void RemoveFolder()
    {
        string deep = Path.Combine(home, "app/public/css");
        Directory.CreateDirectory(deep);
        File.WriteAllText(Path.Combine(deep, "site.css"), "");
        // A read-only file inside must not stop RemoveFolder from removing the whole tree.
        File.SetAttributes(Path.Combine(deep, "site.css"), FileAttributes.ReadOnly);
        Shell.RemoveFolder(Path.Combine(home, "app"));
        Assert.False(Directory.Exists(Path.Combine(home, "app")));
    }
}
