/*
 * Installs the program from a ZIP archive embedded as a resource. Main parses the command line
 * into static fields (quiet, network, autostart, installDir, importFrom). It may then stop early
 * to check the archive's hash or to save a PNG image of the options window. Otherwise it keeps the
 * current options on an update, shows the options window when needed, and calls Install. Install
 * checks the hash again, replaces the program files, prepares the data folder, creates shortcuts
 * and saves the options, then starts the program. The exit codes are 0 for success, 1 for a failed
 * install, 2 for a cancelled window and 3 for a bad hash under --verify.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

// برنامج تثبيت وكيل. مدمج داخله كل ملفات البرنامج، ويحفظ بيانات المكتب في مجلد
// محمي بصلاحيات حساب المستخدم.
internal static class Setup {
    static readonly Color Navy = Color.FromArgb(29, 53, 87), Gold = Color.FromArgb(201, 164, 103);

    /// <summary>
    /// Set by Main from the arguments and by OptionsWindow from the user's choices; Install reads
    /// them afterwards.
    /// </summary>
    static bool quiet, noLaunch, network, autostart, noIntegration;
    static string installDir = Shell.DefaultInstallDir, importFrom = "";

    static Stream Resource(string name) {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }
    static void Say(string text, MessageBoxIcon icon) {
        if (!quiet) Shell.Msg(text, icon);
    }

    // ---------------------------------------------------------------- الرئيسية
    [STAThread]
    static int Main(string[] args) {
        string preview = null;
        bool verify = false;
        for (int i = 0; i < args.Length; i++) {
            string a = args[i];
            // Only the exact form "--verify" is matched here, before the key is normalised below.
            if (a == "--verify") { verify = true; continue; }
            // Arguments that start with neither "-" nor "/" are ignored.
            if (!(a.StartsWith("-") || a.StartsWith("/"))) continue;
            string key = a.TrimStart('-', '/').ToLowerInvariant(), value = null;
            int eq = key.IndexOf('=');
            // The key is lowercased, but the value is cut from the original argument so its case
            // is kept. For example, /InstallDir="D:\W" gives key "installdir" and value D:\W.
            if (eq >= 0) { value = a.Substring(a.IndexOf('=') + 1).Trim('"'); key = key.Substring(0, eq); }
            // Uses the inline "=" value if there was one; otherwise it takes the next argument and
            // advances i past it, or gives "" when no argument is left. So "--importdata X" reads
            // X and does not parse it as its own argument.
            Func<string> next = () => value ?? (i + 1 < args.Length ? args[++i].Trim('"') : "");
            switch (key) {
                case "installdir": installDir = next(); break;
                case "previewpath": preview = next(); break;
                case "network": network = true; break;
                case "autostart": autostart = true; break;
                case "nolaunch": noLaunch = true; break;
                case "nointegration": noIntegration = true; break;
                case "importdata": importFrom = next(); break;
                case "quiet": quiet = true; break;
            }
        }

        // Exit code 0 means the embedded archive matches the stored hash, and 3 means it does not
        // or is missing.
        if (verify) return PayloadIntact() ? 0 : 3;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Preview mode only renders the window to the given PNG path and exits with 0 without
        // installing.
        if (preview != null) {   // صورة للنافذة للمعاينة بعد البناء
            OptionsWindow(preview);
            return 0;
        }

        // Either launcher file counts as an existing install.
        bool installed = File.Exists(Path.Combine(installDir, "Wakeel.exe")) || File.Exists(Path.Combine(installDir, "Wakeel.cmd"));
        bool haveData = File.Exists(Path.Combine(Shell.DataDir, "db.json"));

        if (installed) {  // تحديث: نُبقي على خيارات النسخة الحالية
            // On an update these flags can only be switched on, never off: by the argument, by the
            // saved option, or by a desktop shortcut whose target contains "Network".
            network = network || Shell.ReadOption(installDir, "network") || Shell.ShortcutTarget(Shell.DesktopShortcut).IndexOf("Network", StringComparison.OrdinalIgnoreCase) >= 0;
            autostart = autostart || Shell.ReadOption(installDir, "autostart");
        }

        // The window is skipped in quiet mode or when both the program and its data already exist.
        // Closing it without OK returns exit code 2.
        if (!quiet && !(installed && haveData) && OptionsWindow(null) != DialogResult.OK) return 2;
        return Install();
    }

    // سلامة الملف المدمج: يُطابق البصمة المثبَّتة داخل هذا البرنامج نفسه.
    static bool PayloadIntact() {
        // Hashes the whole resource stream as uppercase hex with the dashes removed, then compares
        // it to Build.PayloadSha256 ignoring case. A missing or empty resource counts as not
        // intact.
        using (Stream s = Resource("payload.zip")) {
            if (s == null || s.Length == 0) return false;
            using (var sha = SHA256.Create())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""), Build.PayloadSha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    // ---------------------------------------------------------------- نافذة الخيارات
    static void MirrorChildren(Control panel, int width) {
        // Mirrors the x position of each child inside the given width. For example, a 60-pixel
        // label at Left 92 in a width of 540 moves to 540 − 92 − 60 = 388. AutoSize controls use
        // PreferredSize because their Width may not be settled yet.
        foreach (Control c in panel.Controls)
            c.Left = width - c.Left - (c.AutoSize ? c.PreferredSize.Width : c.Width);
    }

    static void FitDpi(Form f) {
        float dpi;
        using (Graphics g = f.CreateGraphics()) dpi = g.DpiX;
        // Scales only above the 96 DPI baseline, allowing one point of margin. At 144 DPI the
        // factor is 1.5, so the 540-pixel client width becomes 810.
        if (dpi > 97) f.Scale(new SizeF(dpi / 96f, dpi / 96f));
    }

    /// <summary>
    /// Builds the options dialog. When preview is given, it draws the dialog off screen into a PNG
    /// and returns Cancel. Otherwise it shows the dialog modally and writes the network and
    /// autostart choices back to the static fields.
    /// </summary>
    static DialogResult OptionsWindow(string preview) {
        bool haveData = File.Exists(Path.Combine(Shell.DataDir, "db.json"));
        Form f = new Form();
        f.Text = "تثبيت وكيل";
        f.StartPosition = FormStartPosition.CenterScreen;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = f.MinimizeBox = false;
        f.BackColor = Color.White;
        f.Font = new Font("Segoe UI", 10f);
        f.RightToLeft = RightToLeft.Yes;
        f.RightToLeftLayout = true;
        f.ClientSize = new Size(540, 430);
        try { f.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

        var head = new Panel();
        head.Dock = DockStyle.Top; head.Height = 88; head.BackColor = Navy;
        Stream logo = Resource("logo.png");
        if (logo != null) {
            var pb = new PictureBox();
            pb.Image = Image.FromStream(logo);
            pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.SetBounds(24, 16, 56, 56);
            head.Controls.Add(pb);
        }
        var title = new Label();
        title.Text = "وكيل"; title.ForeColor = Gold; title.Font = new Font("Segoe UI Semibold", 18f);
        title.AutoSize = true; title.Location = new Point(92, 10);
        var subtitle = new Label();
        subtitle.Text = "برنامج تثبيت نظام إدارة مكاتب المحاماة — الإصدار 1.6.1";
        subtitle.ForeColor = Color.FromArgb(200, 212, 228);
        subtitle.AutoSize = true; subtitle.Location = new Point(94, 52);
        head.Controls.AddRange(new Control[] { title, subtitle });

        var how = new Label();
        how.Text = "كيف سيُستخدم هذا الجهاز؟"; how.Font = new Font("Segoe UI Semibold", 11f);
        how.AutoSize = true; how.Location = new Point(24, 104);

        var single = new RadioButton(); single.Text = "جهاز واحد — يعمل النظام على هذا الجهاز فقط";
        // The starting selection comes from network, so an update opens with the current mode
        // already chosen.
        single.Checked = !network; single.SetBounds(24, 136, 490, 28);
        var main = new RadioButton(); main.Text = "الجهاز الرئيسي للمكتب — يدخل إليه المحامون من أجهزتهم عبر شبكة المكتب";
        main.SetBounds(24, 166, 500, 28); main.Checked = network;
        var auto = new CheckBox(); auto.Text = "تشغيل وكيل تلقائياً عند تشغيل Windows";
        // Starts checked but is editable only while the main-machine option is selected, and it
        // only takes effect together with that option.
        auto.Checked = true; auto.Enabled = network; auto.SetBounds(48, 196, 460, 26);
        main.CheckedChanged += (s, e) => { auto.Enabled = main.Checked; };

        var import = new LinkLabel();
        import.Text = "استيراد بيانات من نسخة سابقة..."; import.AutoSize = true;
        import.Location = new Point(24, 238); import.LinkColor = Navy;
        var importPath = new Label();
        importPath.ForeColor = Color.FromArgb(90, 98, 112); importPath.Font = new Font("Segoe UI", 9f);
        importPath.SetBounds(24, 262, 490, 22); importPath.RightToLeft = RightToLeft.No;
        importPath.TextAlign = ContentAlignment.MiddleRight;
        // When data already exists, importing is not offered and the path label shows a note
        // instead.
        if (haveData) { import.Visible = false; importPath.RightToLeft = RightToLeft.Yes; importPath.Text = "تم العثور على بيانات سابقة على هذا الجهاز وستبقى كما هي."; importPath.Location = new Point(24, 240); }
        import.LinkClicked += (s, e) => {
            using (var d = new FolderBrowserDialog()) {
                d.Description = "اختر مجلد data من النسخة السابقة (يحتوي ملف db.json)";
                if (d.ShowDialog(f) == DialogResult.OK) {
                    // A folder without db.json is refused and importFrom keeps its earlier value.
                    if (!File.Exists(Path.Combine(d.SelectedPath, "db.json"))) Shell.Msg("هذا المجلد لا يحتوي على ملف db.json. اختر مجلد data الصحيح.", MessageBoxIcon.Warning);
                    else { importFrom = d.SelectedPath; importPath.Text = importFrom; }
                }
            }
        };

        var note = new Label();
        note.Text = "يُثبَّت لحسابك فقط دون صلاحيات مدير النظام، ولا يحتاج اتصالاً بالإنترنت. بيانات المكتب في مجلد محمي لا يصل إليه مستخدمو الجهاز الآخرون.";
        note.ForeColor = Color.FromArgb(100, 116, 139);
        note.Font = new Font("Segoe UI", 9.5f);
        note.SetBounds(24, 296, 492, 48);

        var foot = new Panel();
        foot.Dock = DockStyle.Bottom; foot.Height = 68; foot.BackColor = Color.FromArgb(244, 242, 237);
        var ok = new Button();
        ok.Text = "تثبيت"; ok.DialogResult = DialogResult.OK;
        ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
        ok.BackColor = Navy; ok.ForeColor = Color.White;
        ok.Font = new Font("Segoe UI Semibold", 11f); ok.SetBounds(24, 15, 130, 38);
        ok.Cursor = Cursors.Hand;
        var cancel = new Button();
        cancel.Text = "إلغاء"; cancel.DialogResult = DialogResult.Cancel;
        cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        cancel.BackColor = Color.White;
        cancel.Font = new Font("Segoe UI", 11f); cancel.SetBounds(166, 15, 110, 38);
        cancel.Cursor = Cursors.Hand;
        foot.Controls.AddRange(new Control[] { ok, cancel });

        f.Controls.AddRange(new Control[] { how, single, main, auto, import, importPath, note, foot, head });
        FitDpi(f);
        // Runs after FitDpi so that mirroring uses the scaled client width and scaled positions.
        MirrorChildren(head, f.ClientSize.Width);
        MirrorChildren(foot, f.ClientSize.Width);
        f.AcceptButton = ok; f.CancelButton = cancel;

        if (preview != null) {   // صورة للنافذة للمعاينة بعد البناء
            main.Checked = true;
            f.StartPosition = FormStartPosition.Manual;
            // Placed far off screen so the shown form is not seen. Show plus DoEvents lets the
            // controls paint before DrawToBitmap.
            f.Location = new Point(-3000, -3000);
            f.Show(); Application.DoEvents();
            using (var bmp = new Bitmap(f.Width, f.Height)) {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(preview, ImageFormat.Png);
            }
            f.Close();
            return DialogResult.Cancel;
        }

        // The controls are read after ShowDialog returns and before Dispose, so the choices stay
        // available. Autostart requires both the main-machine option and the check box.
        DialogResult r = f.ShowDialog();
        network = main.Checked;
        autostart = main.Checked && auto.Checked;
        f.Dispose();
        return r;
    }

    // ---------------------------------------------------------------- التثبيت
    static Label progressLabel;
    static void Step(string text) {
        if (progressLabel == null) return;
        progressLabel.Text = text;
        // The install runs on the UI thread, so DoEvents is needed for the new text to paint.
        Application.DoEvents();
    }

    /// <summary>
    /// Returns 0 on success and 1 on any exception, showing the message unless quiet. The archive
    /// is checked before anything on disk changes.
    /// </summary>
    static int Install() {
        Form win = null;
        if (!quiet) {
            win = new Form();
            win.Text = "وكيل"; win.ClientSize = new Size(420, 110);
            win.StartPosition = FormStartPosition.CenterScreen;
            win.FormBorderStyle = FormBorderStyle.FixedDialog;
            win.MaximizeBox = win.MinimizeBox = false;
            win.RightToLeft = RightToLeft.Yes; win.RightToLeftLayout = true;
            win.TopMost = true;
            try { win.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
            progressLabel = new Label();
            progressLabel.Text = "جارٍ تثبيت وكيل…"; progressLabel.SetBounds(20, 22, 380, 30);
            progressLabel.Font = new Font("Segoe UI", 11f);
            win.Controls.Add(progressLabel);
            var bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Marquee; bar.SetBounds(20, 62, 380, 18);
            win.Controls.Add(bar);
            FitDpi(win);
            win.Show(); Application.DoEvents();
        }
        try {
            Step("جارٍ التحقق من سلامة ملفات التثبيت…");
            if (!PayloadIntact()) throw new InvalidDataException("ملف التثبيت تالف أو معدَّل (بصمة SHA-256 غير مطابقة). حمّل نسخة سليمة ولا تكمل بهذا الملف.");
            Step("جارٍ إغلاق النظام إن كان مفتوحاً…");
            Shell.CloseProgram(installDir);
            Shell.MoveOldData();
            Step("جارٍ نسخ البرنامج…");
            Directory.CreateDirectory(installDir);
            // Clears the folders listed in Shell.ProgramFolders and every top-level file except
            // install.json, then extracts fresh copies.
            foreach (string f in Shell.ProgramFolders) Shell.RemoveFolder(Path.Combine(installDir, f));
            foreach (string f in Directory.GetFiles(installDir))
                if (!string.Equals(Path.GetFileName(f), "install.json", StringComparison.OrdinalIgnoreCase)) File.Delete(f);
            using (Stream s = Resource("payload.zip"))
            using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries) {
                    // ZIP names use "/"; GetFullPath resolves any ".." segments so that
                    // Shell.Inside tests the real target. Entries it rejects are skipped.
                    string dest = Path.GetFullPath(Path.Combine(installDir, e.FullName.Replace('/', '\\')));
                    if (!Shell.Inside(dest, installDir)) continue;
                    // Entries ending in "/" are directories. Files overwrite any existing copy,
                    // and DoEvents keeps the progress window responsive during long extractions.
                    if (e.FullName.EndsWith("/")) Directory.CreateDirectory(dest);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(dest)); e.ExtractToFile(dest, true); Application.DoEvents(); }
                }

            Step("جارٍ تجهيز مجلد البيانات المحمي…");
            Directory.CreateDirectory(Shell.DataDir);
            // Imports only when the data folder has no db.json yet, so existing data is never
            // replaced by an import.
            if (importFrom != "" && !File.Exists(Path.Combine(Shell.DataDir, "db.json"))) CopyTree(importFrom, Shell.DataDir);
            Shell.ProtectFolder(Shell.DataRoot);

            string exe = Path.Combine(installDir, "Wakeel.exe");
            string icon = exe;
            // The same argument is used for the desktop shortcut and for the launch below, so both
            // start in the chosen mode.
            string arg = network ? "--network" : "";
            if (!noIntegration) {
                Step("جارٍ إنشاء الاختصارات…");
                Shell.CreateShortcut(Shell.DesktopShortcut, exe, arg, installDir, icon, Shell.Title);
                // Removes every .lnk in the menu folder first, so only the three shortcuts created
                // below remain.
                if (Directory.Exists(Shell.MenuFolder)) foreach (string f in Directory.GetFiles(Shell.MenuFolder, "*.lnk")) File.Delete(f);
                Shell.CreateShortcut(Path.Combine(Shell.MenuFolder, "وكيل.lnk"), exe, "", installDir, icon, "تشغيل وكيل على هذا الجهاز");
                Shell.CreateShortcut(Path.Combine(Shell.MenuFolder, "وكيل - شبكة المكتب.lnk"), exe, "--network", installDir, icon, "تشغيل وكيل ليدخل إليه المحامون من أجهزة المكتب");
                Shell.CreateShortcut(Path.Combine(Shell.MenuFolder, "إزالة وكيل.lnk"), exe, "--uninstall", installDir, icon, "إزالة وكيل");
                // Without autostart, a startup shortcut is deleted only if Shell.ShortcutInto
                // matches it to installDir.
                if (autostart) Shell.CreateShortcut(Shell.StartupShortcut, exe, "--network --background", installDir, icon, "تشغيل وكيل تلقائياً لشبكة المكتب");
                else if (Shell.ShortcutInto(Shell.StartupShortcut, installDir)) File.Delete(Shell.StartupShortcut);
                Shell.RegisterApp(installDir, Build.Version);
            }
            // The options are saved even when --nointegration skipped the shortcuts and
            // registration.
            Shell.WriteOptions(installDir, network, autostart);
            // The progress window is closed before the message box and the launch.
            if (win != null) win.Close();

            if (!noLaunch) {
                // In quiet mode Say shows nothing, but the program is still started unless
                // --nolaunch was given.
                Say("تم تثبيت «وكيل» بنجاح وسيُفتح الآن.\n\nتجده لاحقاً على سطح المكتب وفي قائمة ابدأ باسم «وكيل»، وأيقونته بجانب الساعة أثناء عمله."
                    + (network ? "\n\nهذا الجهاز هو الجهاز الرئيسي للمكتب: يدخل المحامون من أجهزتهم بالعنوان الذي يظهر عند التشغيل. إذا سأل جدار حماية Windows، اسمح بالشبكات الخاصة فقط." : ""), MessageBoxIcon.Information);
                var info = new ProcessStartInfo(exe, arg);
                info.WorkingDirectory = installDir;
                // Starts the executable directly, with installDir as its working directory.
                info.UseShellExecute = false;
                Process.Start(info).Dispose();
            }
            return 0;
        } catch (Exception ex) {
            if (win != null) win.Close();
            Say("تعذّر تثبيت «وكيل»:\n" + ex.Message, MessageBoxIcon.Error);
            return 1;
        }
    }

    static void CopyTree(string from, string to) {
        Directory.CreateDirectory(to);
        // Files are copied without overwriting. A file that already exists in the target makes
        // File.Copy throw, and Install's catch turns that into exit code 1.
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), false);
        foreach (string d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
