using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Tests that run programs or set environment variables in this process never run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// One office for one test: a fresh temporary home with its settings and a free port, the Edge
/// stand-in where the launcher looks for Edge, and the built programs run under Mono as users run them.
public sealed class Office : IDisposable
{
    /// <summary>
    /// From tests/bin/&lt;configuration&gt;/net48/, four levels up reach the repository root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// Parent.Name is the test build's configuration, e.g. Debug, so the installer of that
    /// configuration is run.
    /// </summary>
    public static readonly string SetupExe = Path.Combine(Root, "WakeelSetup/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48/WakeelSetup.exe");
    public static readonly string Page = "<title>وكيل</title>";

    public readonly string Home = Path.Combine(Path.GetTempPath(), "wakeel-test-" + Guid.NewGuid().ToString("N"));
    public readonly int Port;
    public readonly StringBuilder Out = new StringBuilder();

    public Office()
    {
        string edge = Path.Combine(Home, ".local/share/Microsoft/Edge/Application");
        Directory.CreateDirectory(edge);
        Directory.CreateDirectory(Path.Combine(Home, "tmp"));
        File.Copy(Path.Combine(Root, "stubs/msedge.exe"), Path.Combine(edge, "msedge.exe"));
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
    }

    public string Local { get { return Path.Combine(Home, "local"); } }
    public string Log { get { return Path.Combine(Home, "Wakeel/logs/server.log"); } }

    /// Copies the laid-out install folder to the given folder, and returns it.
    public string Install(string folder)
    {
        string payload = Path.Combine(Root, "WakeelSetup/bin/payload");
        foreach (string f in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
        {
            // The remainder keeps its leading separator: payload/app/x becomes folder/app/x.
            string to = folder + f.Substring(payload.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        return folder;
    }

    /// Starts `mono exe args` in this office; what it prints is added to Out.
    public Process Start(string exe, string args)
    {
        ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        si.UseShellExecute = false;
        si.RedirectStandardOutput = true;
        // HOME and USERPROFILE both point here, so Mono's registry and the office data stay inside
        // this office.
        si.EnvironmentVariables["HOME"] = Home;
        si.EnvironmentVariables["USERPROFILE"] = Home;
        si.EnvironmentVariables["LOCALAPPDATA"] = Local;
        si.EnvironmentVariables["TMPDIR"] = Path.Combine(Home, "tmp");
        si.EnvironmentVariables["WAKEEL_PORT"] = Port.ToString();
        si.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The stubs come first on the colon-separated PATH, ahead of any real programs.
        si.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        // These are removed so settings of the test process, such as the WAKEEL_DATA_ROOT that
        // ShellTests sets, cannot reach the programs.
        si.EnvironmentVariables.Remove("XDG_DATA_HOME");
        si.EnvironmentVariables.Remove("WAKEEL_DATA_ROOT");
        Process p = Process.Start(si);
        // Output arrives on another thread; Printed reads it under the same lock.
        p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (Out) Out.Append(e.Data).Append('\n'); };
        p.BeginOutputReadLine();
        return p;
    }

    public static int Exit(Process p)
    {
        Assert.True(p.WaitForExit(30000), "the program did not exit");
        return p.ExitCode;
    }

    /// The page served at 127.0.0.1 on this office's port, or null.
    public string Get()
    {
        // With no proxy, a system proxy cannot intercept the loopback request.
        try { using (WebClient w = new WebClient()) { w.Proxy = null; w.Encoding = Encoding.UTF8; return w.DownloadString("http://127.0.0.1:" + Port + "/"); } }
        catch (WebException) { return null; }
    }

    public int Printed(string text)
    {
        // The count is the pieces minus one: "aPbP" split on P gives 3 pieces, so 2.
        lock (Out) return Out.ToString().Split(new[] { text }, StringSplitOptions.None).Length - 1;
    }

    public static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 150; i++, Thread.Sleep(200))
            if (done()) return true;
        return false;
    }

    /// Focuses the window with this title and presses the key (xdotool); false when none shows.
    public static bool Answer(string title, string key)
    {
        return Until(delegate
        {
            // The title and key reach the script as $0 and $1; window names must match exactly.
            ProcessStartInfo si = new ProcessStartInfo("bash", "-c \"for w in $(xdotool search --name .); do [[ $(xdotool getwindowname $w) == $0 ]] && xdotool windowfocus --sync $w key $1 && exit 0; done; exit 1\" \"" + title + "\" " + key);
            si.UseShellExecute = false;
            using (Process p = Process.Start(si)) { p.WaitForExit(); return p.ExitCode == 0; }
        });
    }

    /// Ends, by their ids, the processes whose command line names this folder.
    public static void Stop(string folder)
    {
        // Entries of /proc that are not process ids, or processes already gone, throw and are
        // skipped.
        foreach (string d in Directory.GetDirectories("/proc"))
            try
            {
                if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(folder))
                    using (Process p = Process.GetProcessById(int.Parse(Path.GetFileName(d)))) { p.Kill(); p.WaitForExit(5000); }
            }
            catch { }
    }

    public void Dispose()
    {
        Stop(Home);
        try { Directory.Delete(Home, true); } catch { }
    }
}
