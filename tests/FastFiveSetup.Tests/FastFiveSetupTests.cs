/*
 * Runs the setup program as a child process with TMP, TMPDIR and HOME pointed inside a per-test
 * folder under the system temp, so logs, build folders and the desktop shortcut land where each
 * test can inspect them and Dispose can delete them. The constructor makes the fixture: an APK zip
 * with one entry and a GloftF5HP/res tree holding two files. Setup quotes each argument, captures
 * both streams and returns the exit code; Fails expects exit 1 and a given message on standard
 * error. The window test instead loads the setup assembly here, builds its private form by
 * reflection and pumps messages until installing ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The command-line jobs start FastFiveSetup.exe as a script does, with TMP, TMPDIR and HOME in
/// the test's own folder; the window is driven in this process. Each test makes its own APK (a
/// small zip) with GloftF5HP/res beside it.
/// </summary>
public sealed class FastFiveSetupTests : IDisposable
{
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FastFiveSetup.exe");
    private readonly string root = Path.Combine(Path.GetTempPath(), "FastFiveSetupTests-" + Guid.NewGuid().ToString("N"));
    private readonly string temp, apk, dir;

    public FastFiveSetupTests()
    {
        temp = Folder("tmp");
        string sub = Folder(Path.Combine("GloftF5HP", "res", "sub"));
        File.WriteAllText(Path.Combine(sub, "a.bin"), "a");
        // The ".." puts b.bin directly in res, so the data has one top-level and one nested file,
        // which the install test checks for at both depths.
        File.WriteAllText(Path.Combine(sub, "..", "b.bin"), "b");
        apk = Path.Combine(root, "game.apk");
        using (ZipArchive zip = ZipFile.Open(apk, ZipArchiveMode.Create)) zip.CreateEntry("AndroidManifest.xml");
        dir = Path.Combine(root, "installed");
    }

    public void Dispose()
    {
        // Errors are swallowed so a file still held open cannot fail a test that already passed.
        try { Directory.Delete(root, true); } catch { }
    }

    private string Folder(string name)
    {
        return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
    }

    private (int rc, string output, string error) Setup(params string[] args)
    {
        // Each argument is wrapped in quotes so paths containing spaces stay one argument.
        ProcessStartInfo psi = new ProcessStartInfo(Exe, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.EnvironmentVariables["TMP"] = psi.EnvironmentVariables["TMPDIR"] = temp;
        psi.EnvironmentVariables["HOME"] = root;
        psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        using (Process p = Process.Start(psi))
        {
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill and stall the child.
            Task<string> error = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, error.Result);
        }
    }

    private void Fails(string message, params string[] args)
    {
        var run = Setup(args);
        Assert.Equal(1, run.rc);
        Assert.Contains(message, run.error);
    }

    [Fact]
    public void HelpPrintsUsageEvenAfterOtherOptions()
    {
        var run = Setup("--silent", "--help");
        Assert.Equal(0, run.rc);
        Assert.Contains("FastFiveSetup.exe [--silent] --apk <file.apk> --dir <folder>", run.output);
    }

    [Fact]
    public void SilentInstallLaysOutTheGameAndCleansUp()
    {
        string log = Path.Combine(root, "install.log");
        var run = Setup("--silent", "--apk", apk, "--dir", dir, "--log", log);
        // The child's error text is the assertion message, so a failed install shows why.
        Assert.True(run.rc == 0, run.error);
        Assert.True(File.Exists(Path.Combine(dir, "fast5_win.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "res", "sub", "a.bin")));
        Assert.True(File.Exists(Path.Combine(dir, "res", "b.bin")));
        string text = File.ReadAllText(log);
        Assert.Contains("data: copied 2 files", text);
        Assert.Contains("Installed in " + dir, text);
        // With no --keep-build, no FastFiveBuild-* folder may remain in temp.
        Assert.Empty(Directory.GetDirectories(temp, "FastFiveBuild-*"));
    }

    [Fact]
    public void KeepBuildLeavesTheBuildFolderAndLogsToTemp()
    {
        var run = Setup("--silent", "--keep-build", "--apk", apk, "--dir", dir);
        Assert.True(run.rc == 0, run.error);
        // Assert.Single both checks there is exactly one build folder and returns it.
        string build = Assert.Single(Directory.GetDirectories(temp, "FastFiveBuild-*"));
        Assert.True(File.Exists(Path.Combine(build, "work", "analysis", "reports", "pcode_all.tsv")));
        // Without --log the log is expected in TMP as fastfive-install.log.
        Assert.Contains("Installed in " + dir, File.ReadAllText(Path.Combine(temp, "fastfive-install.log")));
    }

    [Fact]
    public void ShortcutIsALinkOnTheDesktop()
    {
        // The Desktop folder under HOME must exist before the install, because the shortcut is
        // expected there.
        Folder("Desktop");
        var run = Setup("--silent", "--shortcut", "--apk", apk, "--dir", dir);
        Assert.True(run.rc == 0, run.error);
        // Bytes become hyphenated hex text, so byte sequences can be matched with StartsWith and
        // Contains.
        Func<byte[], string> hex = BitConverter.ToString;
        string lnk = hex(File.ReadAllBytes(Path.Combine(root, "Desktop", "Fast Five HD.lnk")));
        Assert.StartsWith(hex(BitConverter.GetBytes(0x4C)) + "-"
            + hex(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()), lnk);
        // The target path is expected in the default code page with a terminating null, while the
        // install folder is expected in UTF-16.
        Assert.Contains(hex(Encoding.Default.GetBytes(Path.Combine(dir, "fast5_win.exe") + "\0")), lnk);
        Assert.Contains(hex(Encoding.Unicode.GetBytes(dir)), lnk);
    }

    [Fact]
    public void FailuresExitOneWithTheirMessage()
    {
        Fails("--apk is required", "--silent", "--dir", dir);
        Fails("the APK was not found", "--silent", "--apk", Path.Combine(root, "none.apk"), "--dir", dir);

        // An APK with no GloftF5HP beside it and a --data folder without res.
        string empty = Folder("empty");
        string lone = Path.Combine(empty, "game.apk");
        File.Copy(apk, lone);
        Fails("the game data folder has no 'res' directory", "--silent", "--apk", lone, "--data", empty, "--dir", dir);
        // The same --data beside the test's APK falls back to its GloftF5HP.
        var run = Setup("--silent", "--apk", apk, "--data", empty, "--dir", dir);
        Assert.True(run.rc == 0, run.error);

        // An APK that is not a zip makes the builder fail.
        File.WriteAllText(apk, "not a zip");
        Fails("the build failed (exit 1)", "--silent", "--apk", apk, "--dir", dir);
    }

    [Fact]
    public void WindowInstallsThenEnablesPlay()
    {
        Type type = Assembly.LoadFrom(Exe).GetType("FastFiveSetup+SetupForm", true);
        // Passing true lets Activator use a nonpublic constructor.
        using (Form form = (Form)Activator.CreateInstance(type, true))
        {
            // Controls are read from the form's private instance fields by name.
            Func<string, Control> control = name =>
                (Control)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            form.Show();
            control("apkBox").Text = apk;
            control("dirBox").Text = dir;
            Button install = (Button)control("installButton");
            install.PerformClick();
            // The install button comes back last, after the status and Play are set.
            for (DateTime until = DateTime.UtcNow.AddMinutes(2); !install.Enabled && DateTime.UtcNow < until; Thread.Sleep(20))
                Application.DoEvents();
            Assert.Equal("Done. The game is installed.", control("status").Text);
            Assert.True(File.Exists(Path.Combine(dir, "fast5_win.exe")));
            Assert.True(control("playButton").Enabled);
        }
    }
}
