/*
 * Starts a bundled server process and keeps it alive behind a tray icon, or removes an
 * installation when given uninstall switches. For "--uninstall", Main copies the executable to the
 * temp folder and relaunches the copy with the install folder and its own process id, so the copy
 * can wait for this process to exit before deleting files. Otherwise Launch takes a per-install
 * mutex, hands off to a running instance or an answering port, starts the server with its output
 * logged, waits for the port, then runs a message loop with no form. The static fields are shared
 * by every exit path: Stopping is set before any deliberate shutdown, so the server's Exited
 * handler does not report it as a crash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class App
{
    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Folder of the running executable. Server paths and InstallTag are derived from it.
    /// </summary>
    private static string Here;
    private static string LogFile;
    private static string Url;
    /// <summary>
    /// Message returned by Shell.MoveOldData. It is written to the log only when it is non-null.
    /// </summary>
    private static string Moved;
    private static bool Network;
    private static bool Background;
    private static bool Stopping;
    /// <summary>
    /// Output and error callbacks arrive on separate background threads, so writes to Log are
    /// serialized.
    /// </summary>
    private static readonly object LogLock = new object();
    private static Process Node;
    private static NotifyIcon Tray;
    /// <summary>
    /// Hidden control created on the main thread. Its only role is to marshal the server's Exited
    /// event back onto that thread.
    /// </summary>
    private static Control Ui;
    private static StreamWriter Log;

    [STAThread]
    private static int Main(string[] args)
    {
        // Wrapped in try so that a missing or failing native entry point never stops startup.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // Matches a whole argument exactly, ignoring case, anywhere in args.
        Func<string, bool> has = delegate(string a)
        {
            return Array.Exists(args, delegate(string x)
            {
                return string.Equals(x, a, StringComparison.OrdinalIgnoreCase);
            });
        };

        bool quiet = has("/quiet");
        bool deleteData = has("/deletedata");

        // Unlike the switches matched by has, "--uninstall-from" and "--after" are matched
        // case-sensitively. The argument after each one is its value.
        int fromIndex = Array.FindIndex(args, delegate(string a) { return a == "--uninstall-from"; });
        if (fromIndex >= 0 && fromIndex + 1 < args.Length)
        {
            int after = Array.FindIndex(args, delegate(string a) { return a == "--after"; });
            if (after >= 0 && after + 1 < args.Length)
            {
                // Waits up to 15 s for the launching process to exit. A bad number or an
                // already-exited process throws, which is ignored so the uninstall goes ahead.
                try { using (Process old = Process.GetProcessById(int.Parse(args[after + 1]))) { old.WaitForExit(15000); } }
                catch { }
            }
            return Uninstall(args[fromIndex + 1], quiet, deleteData);
        }

        if (has("--uninstall"))
        {
            // The copy runs from temp, so the executable being deleted is not the one running. An
            // example command line: --uninstall-from "C:\Dir" --after 1234 /quiet.
            string temp = Path.Combine(Path.GetTempPath(), "WakeelUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, temp);
            ProcessStartInfo si = new ProcessStartInfo(temp, "--uninstall-from \"" + Here + "\" --after " + Process.GetCurrentProcess().Id + (quiet ? " /quiet" : "") + (deleteData ? " /deletedata" : ""));
            si.UseShellExecute = false;
            si.WorkingDirectory = Path.GetTempPath();
            Process.Start(si).Dispose();
            return 0;
        }

        Network = has("--network");
        Background = has("--background");

        try
        {
            // Registration happens only from the default install folder, and only when the
            // registered folder differs. Errors are ignored so launching still works.
            if (Shell.SamePath(Here, Shell.DefaultInstallDir) && !Shell.SamePath(Shell.RegisteredFolder(), Here))
                Shell.RegisterApp(Here, "1.6.1");
        }
        catch { }

        LogFile = Path.Combine(Shell.LogDir, "server.log");
        Url = "http://localhost:" + Shell.Port + "/";

        return Launch();
    }

    private static int Launch()
    {
        bool first;
        // The name includes InstallTag, so copies installed in different folders do not block each
        // other. first is false when another launcher already holds it.
        using (Mutex one = new Mutex(true, "Local\\WakeelLauncher-" + InstallTag(), out first))
        {
            if (!first)
            {
                // Only a launcher started with --network holds the network mutex. A missing
                // network mutex means the running instance is in local-only mode, so the user is
                // told how to switch.
                if (Network && !MutexExists("Local\\WakeelNetwork-" + InstallTag()))
                    Shell.Msg("«وكيل» يعمل حالياً على هذا الجهاز فقط.\n\nلتشغيل وضع شبكة المكتب: انقر بالزر الأيمن على أيقونة وكيل بجانب الساعة، واختر «إيقاف وكيل»، ثم شغّل «وكيل - شبكة المكتب».", MessageBoxIcon.Information);
                if (!Background) OpenApp();
                return 0;
            }

            // Something already answers on the port, so no second server is started and the app is
            // simply opened.
            if (PortOpen())
            {
                if (!Background) OpenApp();
                return 0;
            }

            // The network mutex is held until exit, and GC.KeepAlive below keeps it reachable
            // until Application.Run returns.
            Mutex mode = Network ? new Mutex(true, "Local\\WakeelNetwork-" + InstallTag()) : null;

            Moved = Shell.MoveOldData();

            // ProtectFolder runs only when the data root does not exist yet.
            if (!Directory.Exists(Shell.DataRoot))
            {
                try { Shell.ProtectFolder(Shell.DataRoot); } catch { }
            }

            LogFile = Path.Combine(Shell.LogDir, "server.log"); // may have been moved into the new folder

            // The handle must exist before the server starts, otherwise the Exited handler has
            // nothing to BeginInvoke onto.
            Ui = new Control();
            Ui.CreateControl();

            if (!StartServer()) return 1;

            // The server gets 25 s to open its port. Stopping is set first so the kill is not
            // reported as a crash.
            if (!WaitForPort(25000))
            {
                Stopping = true;
                KillNode();
                Shell.Msg("تعذر تشغيل خادم «وكيل».\n\nتفاصيل الخطأ في سجل التشغيل:\n" + LogFile, MessageBoxIcon.Error);
                return 1;
            }

            SetupTray();
            if (!Background) OpenApp();

            // Ensures the server dies and the tray icon disappears however the loop ends.
            Application.ApplicationExit += delegate
            {
                KillNode();
                if (Tray != null) Tray.Visible = false;
            };
            SystemEvents.SessionEnding += delegate { Stopping = true; KillNode(); };

            // With no form, the loop runs until Application.Exit is called from StopAll or
            // OnNodeExited.
            Application.Run();
            GC.KeepAlive(mode);
            return 0;
        }
    }

    // ---------------------------------------------------------------- server

    private static bool StartServer()
    {
        // Both the server executable and the web entry page must exist, otherwise the launch is
        // refused.
        string node = Path.Combine(Here, "runtime\\WakeelServer.exe");
        if (!File.Exists(node) || !File.Exists(Path.Combine(Here, "app\\public\\index.html")))
        {
            Shell.Msg("ملفات البرنامج ناقصة. أعد تثبيت «وكيل».", MessageBoxIcon.Error);
            return false;
        }

        Directory.CreateDirectory(Shell.LogDir);
        // A log larger than 2 MiB (2,097,152 bytes) is deleted at startup instead of rotated.
        // Failures are ignored.
        try { if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 2 * 1024 * 1024) File.Delete(LogFile); } catch { }
        // Append mode, UTF-8 without BOM. AutoFlush keeps lines on disk if the launcher dies.
        Log = new StreamWriter(LogFile, true, new UTF8Encoding(false));
        Log.AutoFlush = true;
        WriteLog("---- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (Network ? "  (office network mode)" : "  (this computer only)"));
        if (Moved != null) WriteLog(Moved);

        ProcessStartInfo si = new ProcessStartInfo(node, "");
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.WorkingDirectory = Here;
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        si.StandardOutputEncoding = Encoding.UTF8;
        si.StandardErrorEncoding = Encoding.UTF8;
        // The server's settings come from environment variables. An inherited NODE_OPTIONS is
        // removed so it cannot affect the server.
        si.EnvironmentVariables["DATA_DIR"] = Shell.DataDir;
        si.EnvironmentVariables["WAKEEL_APP_DIR"] = Path.Combine(Here, "app");
        si.EnvironmentVariables.Remove("NODE_OPTIONS");
        si.EnvironmentVariables["HOST"] = Network ? "0.0.0.0" : "127.0.0.1";
        si.EnvironmentVariables["PORT"] = Shell.Port.ToString();

        Node = new Process();
        Node.StartInfo = si;
        Node.EnableRaisingEvents = true;
        // A null Data marks end of stream and is skipped.
        Node.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) WriteLog(e.Data); };
        Node.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) WriteLog(e.Data); };
        Node.Exited += delegate
        {
            // Exited fires on a pool thread. The try covers a control already disposed during
            // shutdown.
            try { Ui.BeginInvoke(new Action(OnNodeExited)); } catch { }
        };

        try
        {
            Node.Start();
            // Asynchronous reading may only begin after Start, and keeps full pipes from stalling
            // the server.
            Node.BeginOutputReadLine();
            Node.BeginErrorReadLine();
        }
        catch (Exception e)
        {
            Shell.Msg("تعذر تشغيل الخادم:\n" + e.Message, MessageBoxIcon.Error);
            return false;
        }
        return true;
    }

    private static void WriteLog(string line)
    {
        lock (LogLock)
        {
            // Log is null until StartServer opens it. Write failures are swallowed so logging
            // never stops the launcher.
            try { if (Log != null) Log.WriteLine(line); } catch { }
        }
    }

    private static void OnNodeExited()
    {
        // A deliberate stop or an earlier report has already set Stopping, so the prompt appears
        // at most once.
        if (Stopping) return;
        Stopping = true;
        if (Tray != null) Tray.Visible = false;
        if (Shell.Ask("توقف خادم «وكيل» بشكل غير متوقع.\n\nهل تريد فتح سجل التشغيل لمعرفة السبب؟", MessageBoxIcon.Error))
            OpenLog();
        Application.Exit();
    }

    private static void KillNode()
    {
        try
        {
            // HasExited throws when no process was ever started, and Kill can race a natural exit.
            // Both cases are ignored. The kill waits up to 3 s.
            if (Node != null && !Node.HasExited)
            {
                Node.Kill();
                Node.WaitForExit(3000);
            }
        }
        catch { }
    }

    private static bool PortOpen()
    {
        try
        {
            using (TcpClient c = new TcpClient())
            {
                IAsyncResult r = c.BeginConnect("127.0.0.1", Shell.Port, null, null);
                // Both checks are needed because the wait handle also signals on a refused
                // connection. A probe longer than 400 ms counts as closed.
                return r.AsyncWaitHandle.WaitOne(400) && c.Connected;
            }
        }
        catch { return false; }
    }

    private static bool WaitForPort(int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            // A server that already exited fails immediately instead of waiting out the timeout.
            // Refused probes return fast, so polling is about every 250 ms.
            if (Node.HasExited) return false;
            if (PortOpen()) return true;
            Thread.Sleep(250);
        }
        return false;
    }

    // ----------------------------------------------------------------- ui

    private static string FindEdge()
    {
        // Search order: 32-bit Program Files, Program Files, then the per-user local application
        // data folder. The first msedge.exe found wins.
        foreach (Environment.SpecialFolder f in new Environment.SpecialFolder[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData })
        {
            string p = Path.Combine(Environment.GetFolderPath(f), @"Microsoft\Edge\Application\msedge.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    private static void OpenApp()
    {
        string edge = FindEdge();
        try
        {
            if (edge == null) { OpenInBrowser(); return; }
            // Opens the URL in an Edge app-mode window of 1400x900. Falls back to the default
            // browser if Edge is missing or fails to start.
            Process.Start(new ProcessStartInfo(edge, "--app=" + Url + " --window-size=1400,900") { UseShellExecute = false }).Dispose();
        }
        catch { OpenInBrowser(); }
    }

    private static void OpenInBrowser()
    {
        // Passes the URL string to Process.Start, letting the shell choose the browser.
        try { Process.Start(Url).Dispose(); } catch { }
    }

    private static void OpenLog()
    {
        try { Process.Start("notepad.exe", "\"" + LogFile + "\"").Dispose(); } catch { }
    }

    private static void SetupTray()
    {
        Tray = new NotifyIcon();
        string ico = Path.Combine(Here, "wakeel.ico");
        try
        {
            // Icon fallback: wakeel.ico at small-icon size, then the executable's own icon, then
            // the generic application icon on any error.
            Tray.Icon = File.Exists(ico)
                ? new Icon(ico, SystemInformation.SmallIconSize)
                : Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        }
        catch { Tray.Icon = SystemIcons.Application; }
        Tray.Text = Network ? "وكيل — يعمل (شبكة المكتب)" : "وكيل — يعمل";

        ContextMenuStrip menu = new ContextMenuStrip();
        // Menu layout is right-to-left to match the Arabic captions.
        menu.RightToLeft = RightToLeft.Yes;

        ToolStripMenuItem open = new ToolStripMenuItem("فتح وكيل", null, delegate { OpenApp(); });
        open.Font = new Font(open.Font, FontStyle.Bold);
        menu.Items.Add(open);
        menu.Items.Add(new ToolStripMenuItem("فتح في نافذة المتصفح العادية", null, delegate { OpenInBrowser(); }));
        if (Network)
            menu.Items.Add(new ToolStripMenuItem("عناوين الدخول من أجهزة المكتب...", null, delegate { ShowAddresses(); }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("مجلد البيانات والنسخ الاحتياطية", null, delegate
        {
            try { Process.Start("explorer.exe", "\"" + Shell.DataDir + "\"").Dispose(); } catch { }
        }));
        menu.Items.Add(new ToolStripMenuItem("سجل التشغيل", null, delegate { OpenLog(); }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("إيقاف وكيل", null, delegate { StopAll(); }));
        Tray.ContextMenuStrip = menu;
        Tray.DoubleClick += delegate { OpenApp(); };
        Tray.Visible = true;

        if (Network)
        {
            // In network mode, the first LAN address is shown every launch. In local mode the hint
            // is shown once, remembered by tray-hint.flag in the log folder.
            List<string> urls = LanUrls();
            Tray.ShowBalloonTip(10000, "وكيل يعمل في وضع شبكة المكتب",
                urls.Count > 0 ? "من أجهزة المكتب افتحوا: " + urls[0] : "لم يُعثر على اتصال بشبكة.",
                ToolTipIcon.Info);
        }
        else
        {
            string hint = Path.Combine(Shell.LogDir, "tray-hint.flag");
            if (!File.Exists(hint))
            {
                Tray.ShowBalloonTip(10000, "وكيل يعمل في الخلفية",
                    "تجد أيقونة وكيل بجانب الساعة. انقر عليها بالزر الأيمن لفتح النظام أو إيقافه.", ToolTipIcon.Info);
                try { File.WriteAllText(hint, "1"); } catch { }
            }
        }
    }

    private static List<string> LanUrls()
    {
        List<string> urls = new List<string>();
        try
        {
            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    urls.Add("http://" + ip.Address + ":" + Shell.Port);
                }
            }
        }
        catch { }
        return urls;
    }

    private static void ShowAddresses()
    {
        List<string> urls = LanUrls();
        string msg;
        if (urls.Count == 0)
            msg = "هذا الجهاز غير متصل بشبكة حالياً.";
        else
            msg = "من أي جهاز على شبكة المكتب افتح العنوان التالي في المتصفح:\n\n" + string.Join("\n", urls.ToArray()) +
                  "\n\nإذا لم يفتح: تأكد أن الجهازين على الشبكة نفسها، وأن جدار حماية Windows يسمح لـ «Node.js» على الشبكات الخاصة.";
        if (urls.Count > 0)
        {
            // Copies the first address to the clipboard. This works because Main is an STA thread.
            // The note is added to the message only when copying succeeds.
            try { Clipboard.SetText(urls[0]); msg += "\n\n(تم نسخ العنوان الأول إلى الحافظة)"; } catch { }
        }
        Shell.Msg(msg, MessageBoxIcon.Information);
    }

    private static void StopAll()
    {
        // Confirmation is asked only in network mode, where stopping affects other machines.
        if (Network && !Shell.Ask("عند الإيقاف لن يتمكن المحامون من الدخول إلى النظام من أجهزتهم.\n\nهل تريد إيقاف «وكيل»؟", MessageBoxIcon.Warning))
            return;
        Stopping = true;
        KillNode();
        Tray.Visible = false;
        Application.Exit();
    }

    private static string InstallTag()
    {
        // The path is lowercased and trailing backslashes are trimmed, so "C:\X\" and "c:\x" give
        // the same tag. The tag is the first 12 hex characters, or 48 bits, of the SHA-256.
        byte[] raw = Encoding.UTF8.GetBytes(Here.ToLowerInvariant().TrimEnd('\\'));
        byte[] hash;
        using (SHA256 sha = SHA256.Create()) { hash = sha.ComputeHash(raw); }
        return BitConverter.ToString(hash).Replace("-", "").Substring(0, 12);
    }

    private static bool MutexExists(string name)
    {
        Mutex m;
        // Only probes for the mutex. The opened handle is released at once, so the check never
        // holds it.
        if (Mutex.TryOpenExisting(name, out m)) { m.Dispose(); return true; }
        return false;
    }

    // ---------------------------------------------------------- uninstall

    private static int Uninstall(string installDir, bool quiet, bool deleteData)
    {
        // /quiet skips every prompt and message. /deletedata skips the two-step confirmation that
        // guards data deletion.
        if (!quiet && !Shell.Ask("هل تريد إزالة «وكيل» من هذا الجهاز؟", MessageBoxIcon.Question))
            return 0;

        if (!quiet && !deleteData)
        {
            deleteData = Shell.Ask("هل تريد أيضاً حذف بيانات المكتب نهائياً (القضايا والموكلين والمرافعات والمستخدمين والنسخ الاحتياطية)؟\n\nاختر «لا» للاحتفاظ بها (موصى به)، وستعود تلقائياً عند إعادة التثبيت. مكانها:\n" + Shell.DataRoot, MessageBoxIcon.Warning);
            if (deleteData)
                deleteData = Shell.Ask("تأكيد أخير: سيتم حذف جميع بيانات المكتب ولا يمكن استرجاعها. هل أنت متأكد؟", MessageBoxIcon.Warning);
        }

        try
        {
            Shell.CloseProgram(installDir);

            // Shortcuts and the menu folder are deleted only when ShortcutInto reports them for
            // installDir, so another installation's entries are left alone.
            if (Shell.ShortcutInto(Shell.DesktopShortcut, installDir)) File.Delete(Shell.DesktopShortcut);
            if (Shell.ShortcutInto(Shell.StartupShortcut, installDir)) File.Delete(Shell.StartupShortcut);

            if (Directory.Exists(Shell.MenuFolder) && Shell.ShortcutInto(Path.Combine(Shell.MenuFolder, "وكيل.lnk"), installDir))
                Directory.Delete(Shell.MenuFolder, true);

            if (Shell.SamePath(Shell.RegisteredFolder(), installDir))
                Registry.CurrentUser.DeleteSubKeyTree(Shell.UninstallKey, false);

            // Files can stay locked for a moment after the program closes. The loop makes 11
            // attempts with 10 pauses of 500 ms, about 5 s, then rethrows.
            int tries = 0;
            while (true)
            {
                try
                {
                    foreach (string f in Shell.ProgramFolders)
                        Shell.RemoveFolder(Path.Combine(installDir, f));
                    if (Directory.Exists(installDir))
                        foreach (string f in Directory.GetFiles(installDir)) File.Delete(f);
                    break;
                }
                catch (IOException) { if (tries >= 10) throw; Thread.Sleep(500); }
                catch (UnauthorizedAccessException) { if (tries >= 10) throw; Thread.Sleep(500); }
                tries++;
            }
            // Only the listed program folders and top-level files are removed. The install folder
            // itself is deleted only when nothing else remains in it.
            if (Directory.Exists(installDir) && Directory.GetFileSystemEntries(installDir).Length == 0)
                Directory.Delete(installDir);

            // Data is removed last, after the program files are gone. The exit code is 0 for
            // success or cancel and 1 for failure.
            if (deleteData) Shell.RemoveFolder(Shell.DataRoot);

            if (!quiet) Shell.Msg(deleteData ? "تمت إزالة «وكيل» وحذف بياناته." : "تمت إزالة «وكيل». بيانات المكتب محفوظة في:\n" + Shell.DataRoot, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception e)
        {
            if (!quiet) Shell.Msg("تعذرت الإزالة:\n" + e.Message, MessageBoxIcon.Error);
            return 1;
        }
    }
}
