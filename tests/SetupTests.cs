using System.Diagnostics;
using System.IO;
using Xunit;

public class SetupTests
{
    // The repository's root, found from the tests' own folder.
    static readonly string Root = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    [Fact]
    public void VerifyAcceptsTheBuiltPayload()
    {
        ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "002_setup/bin", new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48/WakeelSetup.exe") + "\" --verify");
        si.UseShellExecute = false;
        using (Process p = Process.Start(si))
        {
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }
}
