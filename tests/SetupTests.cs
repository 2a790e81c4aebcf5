/*
 * Runs the built installer under Mono and judges it by exit code and by what it leaves on disk:
 * the real installer and a copy with a damaged payload under --verify, a preview written as a PNG,
 * a cancelled options window, and a quiet install of the damaged copy.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

/// WakeelSetup.exe, the installer: jobs 10 to 13 of jobs.md that run under Mono.
public class SetupTests
{
    /// A copy of the installer with one byte changed inside its embedded payload.zip.
    static string Tampered(Office o)
    {
        byte[] exe = File.ReadAllBytes(Office.SetupExe), zip = File.ReadAllBytes(Path.Combine(Office.Root, "WakeelSetup/obj/payload.zip"));
        Encoding bytes = Encoding.GetEncoding(28591);
        // Latin-1 turns each byte into one char, so the ordinal string index of the zip is its
        // byte offset in the exe; the lowest bit of the byte halfway in is flipped, so a 1000-byte
        // zip found at offset 5000 changes byte 5500.
        exe[bytes.GetString(exe).IndexOf(bytes.GetString(zip), StringComparison.Ordinal) + zip.Length / 2] ^= 1;
        string copy = Path.Combine(o.Home, "WakeelSetup.exe");
        File.WriteAllBytes(copy, exe);
        return copy;
    }

    [Fact]
    public void VerifyChecksThePayload()
    {
        using (Office o = new Office())
        {
            Assert.Equal(0, Office.Exit(o.Start(Office.SetupExe, "--verify")));
            Assert.Equal(3, Office.Exit(o.Start(Tampered(o), "--verify")));
        }
    }

    [Fact]
    public void PreviewWritesAPng()
    {
        using (Office o = new Office())
        {
            string png = Path.Combine(o.Home, "preview.png");
            Assert.Equal(0, Office.Exit(o.Start(Office.SetupExe, "/previewpath=" + png)));
            // A PNG file starts with the byte 0x89 followed by the letters PNG, so bytes 1 to 3
            // are checked.
            Assert.Equal("PNG", Encoding.ASCII.GetString(File.ReadAllBytes(png), 1, 3));
        }
    }

    [Fact]
    public void OptionsWindowCancelInstallsNothing()
    {
        using (Office o = new Office())
        {
            System.Diagnostics.Process setup = o.Start(Office.SetupExe, "");
            Assert.True(Office.Answer("تثبيت وكيل", "Escape"), "the options window did not show");
            Assert.Equal(2, Office.Exit(setup));
            Assert.False(Directory.Exists(Path.Combine(o.Local, "Programs/Wakeel")));
        }
    }

    [Fact]
    public void InstallStopsOnABadPayload()
    {
        using (Office o = new Office())
        {
            string dir = Path.Combine(o.Home, "inst");
            Assert.Equal(1, Office.Exit(o.Start(Tampered(o), "/quiet /installdir=" + dir)));
            Assert.False(Directory.Exists(dir));
        }
    }
}
