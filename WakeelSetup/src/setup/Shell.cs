using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;

/// Common installer/uninstaller logic: paths, shortcuts, process handling,
/// registration under HKCU as a current-user app.
internal static partial class Shell
{
  public const string AppName = "وكيل";
  public const string Title = "وكيل — نظام إدارة مكتب المحاماة";
  public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Wakeel";
  public const MessageBoxOptions Rtl = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
  /// The server port; WAKEEL_PORT overrides the default.
  public static int Port
  {
    get { int p; return int.TryParse(Environment.GetEnvironmentVariable("WAKEEL_PORT"), out p) ? p : 3780; }
  }

  /// An environment variable wins; otherwise the OS is asked for the folder.
  static string Folder(string env, Environment.SpecialFolder f)
  {
    var p = Environment.GetEnvironmentVariable(env);
    return string.IsNullOrEmpty(p) ? Environment.GetFolderPath(f) : p;
  }
  static string Local
  {
    get { return Folder("LOCALAPPDATA", Environment.SpecialFolder.LocalApplicationData); }
  }
  /// The installation folder (user-writable — no administrator is needed).
  public static string DefaultInstallDir
  {
    get { return Path.Combine(Path.Combine(Local, "Programs"), "Wakeel"); }
  }
  /// Where earlier builds kept the office records. Kept only to move that data out on the next run.
  public static string OldDataRoot { get { return Path.Combine(Local, "Wakeel"); } }

  /// The office's own folder — data and logs live here.
  public static string DataRoot
  {
    get
    {
      var given = Environment.GetEnvironmentVariable("WAKEEL_DATA_ROOT");
      if (!string.IsNullOrEmpty(given)) return given;
      var mine = Path.Combine(Folder("USERPROFILE", Environment.SpecialFolder.UserProfile), "Wakeel");
      // Until the move has been done, point at the data where it actually is.
      if (!File.Exists(Path.Combine(mine, "data", "db.json")) && File.Exists(Path.Combine(OldDataRoot, "data", "db.json")))
        return OldDataRoot;
      // This is also the answer when neither folder holds db.json, so a first install starts in
      // the profile folder.
      return mine;
    }
  }
  /// Moves the office's data from the old location into the office's own folder.
  /// Returns a short note about what happened, or null when there was nothing to do.
  public static string MoveOldData()
  {
    // An explicit override means the caller chose the location; its data is left where it is.
    if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAKEEL_DATA_ROOT"))) return null;
    var from = OldDataRoot;
    // This must stay the same folder that DataRoot checks as mine, or DataRoot would keep pointing
    // at the old location after the move.
    var to = Path.Combine(Folder("USERPROFILE", Environment.SpecialFolder.UserProfile), "Wakeel");
    // This guards the case where both settings name the same folder, e.g. X, which would make
    // X\Wakeel the source and target of its own move.
    if (SamePath(from, to) || !File.Exists(Path.Combine(from, "data", "db.json"))) return null;
    if (File.Exists(Path.Combine(to, "data", "db.json")))
    {
      // Both exist — refusing is safer than guessing which copy is the real one.
      return "Data in use: " + to + "; an older copy is left in " + from;
    }
    try
    {
      if (Directory.Exists(to))
      {
        // No records there — an empty leftover is deleted, anything else is moved aside first.
        if (Directory.GetFileSystemEntries(to).Length == 0) { Directory.Delete(to); }
        else { Directory.Move(to, to + "-unused-" + DateTime.Now.ToString("yyyyMMddHHmmss")); }
      }
      // Directory.Move throws IOException when the target is on another volume.
      try { Directory.Move(from, to); }
      catch (IOException)
      {
        // A different volume, or something writing into it — copy, and only then drop the original.
        if (Directory.Exists(to)) throw;
        // Copying into a side folder means to never holds a partial db.json that DataRoot would
        // prefer; the final rename makes it appear whole.
        var staging = to + ".moving";
        // A staging folder left by an interrupted run is cleared first, since CopyAll won't
        // overwrite. If removing from fails, both copies remain and the next run reports Data in
        // use.
        RemoveFolder(staging); CopyAll(from, staging); Directory.Move(staging, to); RemoveFolder(from);
      }
      return "The office data moved to " + to;
    }
    catch (Exception ex)
    {
      // Not fatal: the installation still works against the data where it is.
      return "The office data could not be moved to " + to + " (" + ex.Message + "); using " + from;
    }
  }
  /// Copies a folder tree; existing files are never overwritten.
  static void CopyAll(string from, string to)
  {
    Directory.CreateDirectory(to);
    // File.Copy with overwrite false throws IOException when the target file exists.
    foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), false);
    foreach (var d in Directory.GetDirectories(from)) CopyAll(d, Path.Combine(to, Path.GetFileName(d)));
  }
  public static string DataDir { get { return Path.Combine(DataRoot, "data"); } }
  public static string LogDir { get { return Path.Combine(DataRoot, "logs"); } }
  public static string DesktopShortcut
  {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "وكيل.lnk"); }
  }
  public static string MenuFolder
  {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName); }
  }
  public static string StartupShortcut
  {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "وكيل.lnk"); }
  }

  public static void Msg(string text, MessageBoxIcon icon)
  {
    MessageBox.Show(text, AppName, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1, Rtl);
  }
  public static bool Ask(string text, MessageBoxIcon icon)
  {
    // Button2 is No, so pressing Enter answers No.
    return MessageBox.Show(text, AppName, MessageBoxButtons.YesNo, icon, MessageBoxDefaultButton.Button2, Rtl) == DialogResult.Yes;
  }

  // ---- shortcuts (through the IShellLink COM object) ----
  public static void CreateShortcut(string path, string target, string arguments, string workingDir,
    string icon, string description)
  {
    var link = (IShellLinkW)new ShellLink();
    link.SetPath(target);
    link.SetArguments(arguments);
    link.SetWorkingDirectory(workingDir);
    link.SetIconLocation(icon, 0);
    link.SetDescription(description);
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, false);
  }
  public static string ShortcutTarget(string path)
  {
    // Any failure to load or read the link gives "", which ShortcutInto treats as not pointing
    // into the folder.
    try
    {
      var link = (IShellLinkW)new ShellLink();
      ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(path, 0);
      var t = new StringBuilder(1024); link.GetPath(t, t.Capacity, IntPtr.Zero, 0);
      var a = new StringBuilder(1024); link.GetArguments(a, a.Capacity);
      return t + " " + a;
    }
    catch { return ""; }
  }
  public static bool ShortcutInto(string path, string installDir)
  {
    // The trailing backslash keeps C:\Wakeel from matching a link into C:\Wakeel2.
    return File.Exists(path) &&
      ShortcutTarget(path).IndexOf(Path.GetFullPath(installDir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) >= 0;
  }
  /// Compares two paths; a malformed path counts as different rather than throwing.
  public static bool SamePath(string a, string b)
  {
    try
    {
      return string.Equals(Path.GetFullPath(a).TrimEnd('\\'),
        Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    } catch { return false; }
  }
  public static bool Inside(string path, string folder)
  {
    try
    {
      // The folder is not inside itself: C:\A\b is inside C:\A, but C:\A is not.
      return Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    } catch { return false; }
  }
  /// Recursive deletion that removes attributes and write-protection.
  /// A reparse point (junction or link) is removed itself, never traversed.
  public static void RemoveFolder(string folder)
  {
    if (!Directory.Exists(folder)) return;
    // A non-recursive delete removes the link itself and leaves its target's contents alone.
    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) { Directory.Delete(folder, false); return; }
    foreach (var d in Directory.GetDirectories(folder)) RemoveFolder(d);
    // ReadOnly is cleared first, since File.Delete throws on a read-only file.
    foreach (var f in Directory.GetFiles(folder)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
    Directory.Delete(folder, false);
  }

  /// Ends the application's processes that run from the installation folder, then any
  /// command window whose command line names that folder.
  public static void CloseProgram(string installDir)
  {
    int current;
    // Its own id is skipped, so an uninstall run as the installed Wakeel.exe does not end itself.
    using (var self = Process.GetCurrentProcess()) current = self.Id;
    var exes = new[] { Path.Combine(installDir, "Wakeel.exe"), Path.Combine(installDir, "runtime", "WakeelServer.exe"), Path.Combine(installDir, "runtime", "node.exe") };
    foreach (var name in new[] { "Wakeel", "WakeelServer", "node" })
      foreach (var p in Process.GetProcessesByName(name))
        using (p)
        try
        {
          if (p.Id == current) continue;
          // MainModule can throw for processes this one may not inspect; the catch below skips
          // them.
          var full = p.MainModule.FileName;
          if (Array.Exists(exes, m => SamePath(m, full)))
          {
            p.Kill();
            // This waits up to 5 seconds so the files are released before deletion, then goes on
            // regardless.
            p.WaitForExit(5000);
          }
        } catch {}
    // Command windows are matched by the installation folder in their command line.
    try
    {
      using (var ps = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'cmd.exe'"))
      foreach (ManagementObject p in ps.Get())
      {
        // Convert.ToString turns a null CommandLine into "", which matches nothing.
        var cl = Convert.ToString(p["CommandLine"]);
        if (cl.IndexOf(installDir, StringComparison.OrdinalIgnoreCase) >= 0)
          try { Process.GetProcessById(Convert.ToInt32(p["ProcessId"])).Kill(); } catch {}
      }
    } catch {}
  }

  /// The folders an install places program files in — program code and the private runtime.
  public static readonly string[] ProgramFolders = new[] { "app", "runtime" };

  public static void RegisterApp(string installDir, string version)
  {
    var exe = Path.Combine(installDir, "Wakeel.exe");
    long size = 0;
    try { foreach (var f in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories)) size += new FileInfo(f).Length; }
    catch {}
    using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
    {
      k.SetValue("DisplayName", Title);
      k.SetValue("DisplayVersion", version);
      k.SetValue("Publisher", "Wakeel");
      k.SetValue("DisplayIcon", exe + ",0");
      k.SetValue("InstallLocation", installDir);
      k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
      k.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall /quiet");
      // This is kept from the first install, so a reinstall or update does not reset it.
      if (k.GetValue("InstallDate") == null) k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
      // The size is in kilobytes, e.g. 52,428,800 bytes gives 51200.
      k.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
      k.SetValue("NoModify", 1, RegistryValueKind.DWord);
      k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
  }

  /// The installation folder recorded for this user, "" when the application is not installed.
  public static string RegisteredFolder()
  {
    using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
    { var v = k == null ? null : k.GetValue("InstallLocation"); return v == null ? "" : v.ToString(); }
  }

  // ---- restrict a folder to the current user, SYSTEM and Administrators ----
  public static void ProtectFolder(string folder)
  {
    Directory.CreateDirectory(folder);
    var dirSec = new DirectorySecurity();
    // true blocks inheritance and false drops the inherited rules, so only the three rules below
    // apply.
    dirSec.SetAccessRuleProtection(true, false);
    var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
    foreach (var sid in new[] { WindowsIdentity.GetCurrent().User, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
      new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
      dirSec.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
    Directory.SetAccessControl(folder, dirSec);
  }

  /// Reads a boolean option from install.json; false when it is missing, not true, or unreadable.
  public static bool ReadOption(string installDir, string name)
  {
    // The name goes into the pattern as is, so it must hold no regex metacharacters; only a
    // literal true counts, not "true" or 1.
    try { return Regex.IsMatch(File.ReadAllText(Path.Combine(installDir, "install.json")), "\"" + name + "\"\\s*:\\s*true"); }
    catch { return false; }
  }

  public static void WriteOptions(string installDir, bool network, bool autostart)
  {
    // This replaces the whole file, in the form ReadOption matches.
    File.WriteAllText(Path.Combine(installDir, "install.json"),
      "{ \"network\": " + (network ? "true" : "false") + ", \"autostart\": " + (autostart ? "true" : "false") + " }");
  }


  // ---------------- COM helpers ----------------

  /// The Shell Link COM class, created as IShellLinkW.
  [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
  class ShellLink { }

  /// <summary>
  /// Method order must match the native vtable; no method may be removed or reordered, even unused
  /// ones.
  /// </summary>
  [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IShellLinkW
  {
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
    void GetIDList(out IntPtr ppidl);
    void SetIDList(IntPtr pidl);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
    void GetHotkey(out short pwHotkey);
    void SetHotkey(short wHotkey);
    void GetShowCmd(out int piShowCmd);
    void SetShowCmd(int iShowCmd);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
    void Resolve(IntPtr hwnd, int fFlags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
  }

}
