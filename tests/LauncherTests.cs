/*
 * Runs the built launcher under Mono from a fresh copy of the install folder, one Office per test,
 * and checks it only from outside: the page served on the office port, the lines captured from
 * standard output, the server log, files left in the temporary home, and windows answered with
 * xdotool. Each wait goes through Office.Until, so a condition gets up to 150 tries 200 ms apart,
 * about 30 seconds, before the test fails.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

/// Wakeel.exe, the launcher: jobs 1 to 9 of jobs.md that run under Mono.
public class LauncherTests
{
    [Fact]
    public void StartsOnThisComputerAndOpensTheApp()
    {
        using (Office o = new Office())
        {
            o.Start(Path.Combine(o.Install(Path.Combine(o.Home, "inst")), "Wakeel.exe"), "");
            // Printed counts how often the page title appears in the output gathered from every
            // process this office started, so exactly one means the app was opened once.
            Assert.True(Office.Until(() => o.Printed(Office.Page) == 1), "Edge did not print the page");
            Assert.Contains(Office.Page, o.Get());
            Assert.Contains("(this computer only)", File.ReadAllText(o.Log));
        }
    }

    [Fact]
    public void StartsForTheOfficeNetworkInTheBackground()
    {
        using (Office o = new Office())
        {
            o.Start(Path.Combine(o.Install(Path.Combine(o.Home, "inst")), "Wakeel.exe"), "--network --background");
            Assert.True(Office.Until(() => o.Get() != null), "the server did not answer");
            Assert.Contains(Office.Page, o.Get());
            Assert.Contains("(office network mode)", File.ReadAllText(o.Log));
            // The pause gives an opening that should not happen time to show up; without it the
            // zero count below could pass only because nothing had run yet.
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(0, o.Printed(Office.Page));
        }
    }

    [Fact]
    public void StartedAgainOpensTheAppAndExits()
    {
        using (Office o = new Office())
        {
            string exe = Path.Combine(o.Install(Path.Combine(o.Home, "inst")), "Wakeel.exe");
            o.Start(exe, "");
            Assert.True(Office.Until(() => o.Printed(Office.Page) == 1), "Edge did not print the page");
            // The second launcher must exit with 0 within 30 seconds while the first keeps
            // running, and the count moving to two shows that it opened the app again.
            Assert.Equal(0, Office.Exit(o.Start(exe, "")));
            Assert.True(Office.Until(() => o.Printed(Office.Page) == 2), "Edge was not started again");
        }
    }

    [Fact]
    public void AsksWhenTheServerStopsAndExits()
    {
        using (Office o = new Office())
        {
            string inst = o.Install(Path.Combine(o.Home, "inst"));
            Process launcher = o.Start(Path.Combine(inst, "Wakeel.exe"), "--background");
            Assert.True(Office.Until(() => File.Exists(Path.Combine(o.Home, "Wakeel/logs/tray-hint.flag"))), "the tray icon was not shown");
            // Kills every process whose command line names the runtime folder, so the server goes
            // away under the still running launcher.
            Office.Stop(Path.Combine(inst, "runtime"));
            Assert.True(Office.Answer("وكيل", "Escape"), "no question was shown");
            Assert.Equal(0, Office.Exit(launcher));
        }
    }

    [Fact]
    public void MissingProgramFilesAreReported()
    {
        using (Office o = new Office())
        {
            string inst = o.Install(Path.Combine(o.Home, "inst"));
            File.Delete(Path.Combine(inst, "runtime/WakeelServer.exe"));
            Process launcher = o.Start(Path.Combine(inst, "Wakeel.exe"), "");
            Assert.True(Office.Answer("وكيل", "Return"), "no message was shown");
            Assert.Equal(1, Office.Exit(launcher));
        }
    }

    [Fact]
    public void RegistersItselfAndUninstalls()
    {
        using (Office o = new Office())
        {
            string inst = o.Install(Path.Combine(o.Local, "Programs/Wakeel"));
            // Mono keeps the current user's registry as files under the home folder, so the
            // uninstall entry can be read from this values.xml.
            string key = Path.Combine(o.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/wakeel/values.xml");
            o.Start(Path.Combine(inst, "Wakeel.exe"), "--background");
            Assert.True(Office.Until(() => o.Get() != null), "the server did not answer");
            Assert.Contains(inst, File.ReadAllText(key));
            // Ends the launcher and the server it started before uninstalling, because both run
            // from the folder that must be removed.
            Office.Stop(inst);

            Assert.Equal(0, Office.Exit(o.Start(Path.Combine(inst, "Wakeel.exe"), "--uninstall /quiet")));
            Assert.True(Office.Until(() => !Directory.Exists(inst)), "the program files were not removed");
            Assert.False(File.Exists(key));
            Assert.True(File.Exists(Path.Combine(o.Home, "Wakeel/data/db.json")));

            string other = o.Install(Path.Combine(o.Home, "other"));
            Assert.Equal(0, Office.Exit(o.Start(Path.Combine(other, "Wakeel.exe"), "--uninstall /quiet /deletedata")));
            Assert.True(Office.Until(() => !Directory.Exists(other) && !Directory.Exists(Path.Combine(o.Home, "Wakeel"))), "the data was not removed");
        }
    }
}
