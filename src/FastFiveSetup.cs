/*
 * Builds and installs a native Windows build of the game from the user's APK and data folder,
 * reporting steps to the console or to a form. Main parses switches into static fields, then
 * either calls RunSilent or shows SetupForm, and both routes end in Install, which takes log and
 * progress callbacks. Install unpacks an embedded, XOR-masked zip of build tools into a fresh
 * temporary folder with ExtractPayload, runs the bundled builder through Run, and calls
 * MakeShortcut when --shortcut was given. The option fields and buildDir are static and shared, so
 * they are set before Install runs and are read again in its cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The desktop front door of the project: one installer that builds the native port
/// from the original APK and game data, with progress on screen. It can also run with
/// --silent for scripted installs.
/// </summary>
internal static class FastFiveSetup
{
    /// <summary>
    /// The ASCII bytes of this string are XORed cyclically over the embedded resource in
    /// ExtractPayload, so it must match the key the resource was masked with or the zip will not
    /// open.
    /// </summary>
    private const string PayloadKey = "FastFiveBuilderPayloadKey-2026-12-12";
    /// <summary>
    /// Looked up verbatim by GetManifestResourceStream, so it must equal the name the resource is
    /// embedded under.
    /// </summary>
    private const string PayloadResource = "builder.dat";

    // ------------------------------------------------------------------ entry

    [STAThread]
    private static int Main(string[] args)
    {
        // Switches match exactly and case-sensitively; unknown arguments are skipped, and a switch
        // given twice keeps its last value.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--silent":
                    optSilent = true;
                    break;
                case "--shortcut":
                    optShortcut = true;
                    break;
                case "--keep-build":
                    optKeepBuild = true;
                    break;
                case "--apk":
                    optApk = Next(args, ref i);
                    break;
                case "--dir":
                    optDir = Next(args, ref i);
                    break;
                case "--data":
                    optData = Next(args, ref i);
                    break;
                case "--log":
                    optLog = Next(args, ref i);
                    break;
                case "--help":
                case "-h":
                    // Help prints usage and returns 0 at once, even if other switches came before
                    // it.
                    Console.WriteLine("FastFiveSetup.exe [--silent] --apk <file.apk> --dir <folder>"
                        + " [--data <GloftF5HP>] [--shortcut] [--keep-build] [--log <file>]");
                    return 0;
            }
        }

        // In silent mode no form is shown, and RunSilent's 0 or 1 becomes the process exit code.
        if (optSilent)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            return RunSilent();
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Application.Run blocks until the form closes; this path returns 0 whatever the install
        // outcome was.
        Application.Run(new SetupForm());
        return 0;
    }

    /// <summary>
    /// Returns the argument after args[i] and leaves i on it, so the caller's loop increment skips
    /// the value; for "--apk a.apk --silent" at i = 0 it returns "a.apk", sets i to 1, and the loop
    /// resumes at 2. If the switch is the last argument it throws, and Main does not catch that.
    /// </summary>
    private static string Next(string[] args, ref int i)
    {
        if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + args[i]);
        return args[++i];
    }

    // ------------------------------------------------------------------ install

    private static string optApk, optDir, optData, optLog;
    /// <summary>
    /// Set only by Main; on the form path they keep their defaults of null and false.
    /// </summary>
    private static bool optSilent, optShortcut, optKeepBuild;
    /// <summary>
    /// buildDir is the temporary folder of the current install, which Install's finally block
    /// deletes; logPath is the log quoted in the build-failure message.
    /// </summary>
    private static string buildDir, logPath;

    /// <summary>
    /// Checks the two required switches, sends log lines to the console and ignores progress. Any
    /// exception is appended to the log file with its message on stderr, and the method returns 1.
    /// </summary>
    private static int RunSilent()
    {
        string logFile = optLog ?? Path.Combine(Path.GetTempPath(), "fastfive-install.log");
        try
        {
            if (string.IsNullOrEmpty(optApk)) throw new ArgumentException("--apk is required");
            if (string.IsNullOrEmpty(optDir)) throw new ArgumentException("--dir is required");
            Install(optApk, optData ?? "", optDir, s => Console.WriteLine(s), (p, s) => { }, logFile);
            return 0;
        }
        catch (Exception e)
        {
            // A failure to append is swallowed so it cannot stop the message reaching stderr.
            try { File.AppendAllText(logFile, Environment.NewLine + e); } catch { }
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Validates inputs, then unpacks the tools, copies the pcode tables, resolves the data folder,
    /// runs the builder and optionally makes a shortcut. Progress is reported at 2, 10, 10 to 90
    /// while building, then 95. It returns 0 or throws, and the temporary folder is removed either
    /// way unless --keep-build was given.
    /// </summary>
    private static int Install(string apk, string data, string dir, Action<string> log,
        Action<int, string> progress, string logFile)
    {
        if (string.IsNullOrEmpty(apk) || !File.Exists(apk))
            throw new FileNotFoundException("the APK was not found: " + apk);
        if (string.IsNullOrEmpty(dir))
            throw new ArgumentException("no install folder was given");
        // The default data folder sits beside the APK: C:\games\f5.apk gives C:\games\GloftF5HP.
        // If the APK path has no directory part, dir is used as the base instead.
        if (string.IsNullOrEmpty(data))
            data = Path.Combine(Path.GetDirectoryName(apk) ?? dir, "GloftF5HP");

        logPath = logFile ?? Path.Combine(Path.GetTempPath(), "fastfive-install.log");
        // Opened for appending, so repeated installs accumulate in one file; AutoFlush puts each
        // line on disk before the next step runs.
        StreamWriter writer = new StreamWriter(logPath, true) { AutoFlush = true };
        // Each line goes both to the caller's callback and to the log file.
        Action<string> say = s => { log(s); writer.WriteLine(s); };

        try
        {
            say("Fast Five HD - installing the native port");
            say("APK:  " + apk);
            say("Data: " + data);
            say("To:   " + dir);

            progress(2, "Unpacking the build tools ...");
            // Eight hex digits from a new GUID give each run its own folder, so leftover or
            // concurrent build folders do not collide.
            buildDir = Path.Combine(Path.GetTempPath(),
                "FastFiveBuild-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(buildDir);
            ExtractPayload(buildDir, say);

            string builder = Path.Combine(buildDir, "fast5build.exe");
            string toolBin = Path.Combine(buildDir, "toolchain", "bin");
            // Checked after extraction, since the builder only exists once the payload is
            // unpacked.
            if (!File.Exists(builder)) throw new FileNotFoundException("the builder is missing from the payload");

            // The payload carries the pcode tables; copy them where the builder looks.
            string repDir = Path.Combine(buildDir, "work", "analysis", "reports");
            Directory.CreateDirectory(repDir);
            // Both tables must be in the payload; they are copied, overwriting any old copies,
            // into the work tree that becomes the builder's working directory.
            foreach (string name in new[] { "pcode_all.tsv", "pcode_extra.tsv" })
            {
                string src = Path.Combine(buildDir, "analysis", "reports", name);
                if (!File.Exists(src)) throw new FileNotFoundException("the payload is missing " + name);
                File.Copy(src, Path.Combine(repDir, name), true);
            }

            string dataDir = data;
            // If the given data folder lacks res, GloftF5HP beside the APK is tried and used only
            // if it has res; otherwise the error names the original folder.
            if (!Directory.Exists(Path.Combine(dataDir, "res")))
            {
                string alt = Path.Combine(Path.GetDirectoryName(apk) ?? "", "GloftF5HP");
                if (Directory.Exists(Path.Combine(alt, "res"))) dataDir = alt;
            }
            if (!Directory.Exists(Path.Combine(dataDir, "res")))
                throw new DirectoryNotFoundException("the game data folder has no 'res' directory: " + dataDir);

            // Paths are made absolute because the builder runs with work as its working directory,
            // where a relative path would resolve inside the temporary folder; each is quoted for
            // spaces.
            string args = "--apk \"" + Path.GetFullPath(apk) + "\" --data \"" + Path.GetFullPath(dataDir)
                        + "\" --install \"" + Path.GetFullPath(dir) + "\" --skip-pcode --no-run";
            progress(10, "Building the game ...");
            int rc = Run(builder, args, Path.Combine(buildDir, "work"), toolBin, say, progress);
            // A nonzero exit aborts the install and points to the log, which holds the builder's
            // own output.
            if (rc != 0) throw new Exception("the build failed (exit " + rc + "); see " + logPath);

            progress(95, "Finishing ...");
            // MakeShortcut swallows its own errors, so a failed shortcut never fails the install.
            if (optShortcut) MakeShortcut(dir);
            say("Installed in " + dir);
            return 0;
        }
        finally
        {
            // The writer is closed first so the log is not held open during cleanup and a caller
            // can append to it afterwards.
            try { writer.Dispose(); } catch { }
            if (!optKeepBuild && buildDir != null)
            {
                // Up to five deletion attempts 400 ms apart, about 2 s of waiting, to ride out
                // transient failures such as files still in use; the loop stops after the first
                // success, and if all fail the folder is left in place without an error.
                for (int i = 0; i < 5; i++)
                {
                    try { if (Directory.Exists(buildDir)) Directory.Delete(buildDir, true); else if (File.Exists(buildDir)) File.Delete(buildDir); break; }
                    catch { Thread.Sleep(400); }
                }
            }
        }
    }

    /// <summary>
    /// Reads the whole resource into memory, unmasks it in place, opens it as a zip from memory and
    /// extracts each file entry under target.
    /// </summary>
    private static void ExtractPayload(string target, Action<string> log)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        Stream s = asm.GetManifestResourceStream(PayloadResource);
        if (s == null) throw new FileNotFoundException("the embedded payload is missing");
        byte[] data;
        using (s)
        using (MemoryStream ms = new MemoryStream())
        {
            s.CopyTo(ms);
            data = ms.ToArray();
        }
        byte[] key = Encoding.ASCII.GetBytes(PayloadKey);
        // Byte i is XORed with key[i mod keyLength], so with a key of length n, byte n reuses
        // key[0]; applying the same loop twice restores the input.
        for (int i = 0; i < data.Length; i++) data[i] ^= key[i % key.Length];

        // Integer division gives whole megabytes, so a payload under 1 MB shows as 0.
        log("Unpacking the build tools (" + (data.Length / (1024 * 1024)) + " MB) ...");
        // The trailing separator makes the prefix test exact: root C:\T\ rejects a destination of
        // C:\Tx\a.
        string root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        using (ZipArchive zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                // Entries with an empty Name are directory entries; folders are created from the
                // file paths instead.
                if (string.IsNullOrEmpty(e.Name)) continue;
                string dest = Path.GetFullPath(Path.Combine(target, e.FullName));
                // Any entry that resolves outside root, for example through ".." or an absolute
                // path, aborts the whole extraction; the comparison ignores case like Windows
                // paths do.
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("unsafe path in the payload: " + e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                e.ExtractToFile(dest, true);
            }
        }
    }

    /// <summary>
    /// Starts exe hidden with both output streams redirected and forwards every line to log. It
    /// polls for exit every 250 ms, reporting elapsed-time progress, and returns the exit code.
    /// </summary>
    private static int Run(string exe, string args, string workDir, string toolchainBin,
        Action<string> log, Action<int, string> progress)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        psi.WorkingDirectory = workDir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        if (toolchainBin != null)
            psi.EnvironmentVariables["PATH"] = toolchainBin + ";" + (Environment.GetEnvironmentVariable("PATH") ?? "");
        psi.EnvironmentVariables["FAST5_WORK"] = workDir;

        using (Process p = new Process())
        {
            p.StartInfo = psi;
            // A null Data marks the end of a stream and is skipped. These handlers run on other
            // threads, so log may be called off the UI thread.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
            p.Start();
            // Asynchronous reads can only begin after Start; draining both pipes keeps the child
            // from blocking on a full buffer.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            DateTime start = DateTime.UtcNow;
            while (!p.WaitForExit(250))
            {
                Application.DoEvents();
                int secs = (int)(DateTime.UtcNow - start).TotalSeconds;
                // One point per 4 seconds, capped at 90: after 125 s this gives 10 + 31 = 41 and
                // the text "2m 5s".
                progress(10 + Math.Min(80, secs / 4), "Building the game ... " + (secs / 60) + "m " + (secs % 60) + "s");
            }
            // The parameterless WaitForExit also waits for the redirected output to finish, so the
            // last lines are logged before the exit code is returned.
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Writes "Fast Five HD.lnk" to the Desktop, replacing any existing one, only if fast5_win.exe
    /// exists in dir; any error is swallowed.
    /// </summary>
    private static void MakeShortcut(string dir)
    {
        try
        {
            string exe = Path.Combine(dir, "fast5_win.exe");
            if (!File.Exists(exe)) return;
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string lnk = Path.Combine(desktop, "Fast Five HD.lnk");
            // The smallest valid Windows shell link (.lnk) to exe, starting in dir: the header, a
            // LinkInfo with the target's local path, and the working folder as StringData.
            byte[] target = Encoding.Default.GetBytes(Path.GetFullPath(exe) + "\0");
            // The local base path uses the ANSI code page, while the working folder is written as
            // UTF-16 because of the IsUnicode flag.
            string work = Path.GetFullPath(dir);
            using (BinaryWriter w = new BinaryWriter(File.Create(lnk)))
            {
                // ShellLinkHeader, 76 bytes; flags HasLinkInfo | HasWorkingDir | IsUnicode.
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                // BinaryWriter writes each int as 4 little-endian bytes; the flags combine to
                // 0x92.
                w.Write(0x02 | 0x10 | 0x80);
                w.Write(new byte[36]);  // attributes, three file times, file size, icon index
                w.Write(1);             // show normal
                w.Write(new byte[12]);  // hot key and reserved fields
                // LinkInfo: a 28-byte header, a 17-byte VolumeID (fixed drive, empty label), the
                // LocalBasePath and an empty CommonPathSuffix.
                w.Write(28 + 17 + target.Length + 1);
                // The fields follow: header size, flags, VolumeID offset 28, LocalBasePath offset
                // 45, no network link (0), and suffix offset. For a target of "C:\G\fast5_win.exe"
                // plus a NUL (19 bytes), the size is 28 + 17 + 19 + 1 = 65 and the suffix offset
                // is 64.
                w.Write(28);
                w.Write(1);             // VolumeIDAndLocalBasePath
                w.Write(28);
                w.Write(28 + 17);
                w.Write(0);
                w.Write(28 + 17 + target.Length);
                // VolumeID is its size, drive type, a zero serial and label offset 16, followed by
                // one zero byte as the empty label: 4 × 4 + 1 = 17 bytes.
                w.Write(17); w.Write(3); w.Write(0); w.Write(16); w.Write((byte)0);
                w.Write(target);
                // The empty CommonPathSuffix is one zero byte, which is the +1 in the LinkInfo
                // size.
                w.Write((byte)0);
                // WORKING_DIR as counted UTF-16, then the ExtraData terminal block.
                w.Write((ushort)work.Length);
                w.Write(Encoding.Unicode.GetBytes(work));
                // Four zero bytes form the terminal block that ends the link.
                w.Write(0);
            }
        }
        catch { }
    }

    // ------------------------------------------------------------------ GUI

    private sealed class SetupForm : Form
    {
        private readonly TextBox apkBox = new TextBox();
        private readonly TextBox dataBox = new TextBox();
        private readonly TextBox dirBox = new TextBox();
        private readonly Button installButton = new Button();
        private readonly Button playButton = new Button();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Label status = new Label();
        private readonly TextBox log = new TextBox();
        private readonly Label[] steps = new Label[5];

        /// <summary>
        /// Builds a fixed layout in code: three rows of label, text box and Browse button, with y
        /// advancing 38 per row. The controls below are placed from the final y, which is 52 + 3 ×
        /// 38 = 166.
        /// </summary>
        internal SetupForm()
        {
            Text = "Fast Five HD - Native Port Installer";
            ClientSize = new System.Drawing.Size(820, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Label title = new Label();
            title.Text = "This installer builds the native Windows port from your own copy of the game.";
            title.AutoSize = true;
            title.Location = new System.Drawing.Point(16, 16);
            Controls.Add(title);

            string[] what = { "1.  The game's APK", "2.  The game data folder", "3.  Where to install the game" };
            int y = 52;
            for (int i = 0; i < 3; i++)
            {
                Label l = new Label(); l.Text = what[i]; l.AutoSize = true; l.Location = new System.Drawing.Point(16, y + 4); Controls.Add(l);
                TextBox tb = (i == 0) ? apkBox : (i == 1 ? dataBox : dirBox);
                tb.Location = new System.Drawing.Point(190, y); tb.Width = 500; Controls.Add(tb);
                Button b = new Button(); b.Text = "Browse..."; b.Location = new System.Drawing.Point(700, y - 2); b.Width = 100;
                // A per-iteration copy, so each handler keeps its own row index instead of sharing
                // the loop variable.
                int which = i;
                b.Click += (s, e) =>
                {
                    if (which == 2)
                    {
                        using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Where should the game be installed?" })
                            if (d.ShowDialog() == DialogResult.OK) dirBox.Text = d.SelectedPath;
                    }
                    else
                    {
                        using (OpenFileDialog d = new OpenFileDialog())
                        {
                            d.Title = (which == 0) ? "Choose the game's APK" : "Choose the GloftF5HP folder";
                            d.Filter = (which == 0) ? "Android package (*.apk)|*.apk|All files (*.*)|*.*" : "";
                            // The data row uses a file dialog that accepts a placeholder name that
                            // does not exist; the folder of the returned path becomes the data
                            // folder, and the res check happens in Install.
                            if (which == 1)
                            {
                                // folder picker via a file dialog trick: validate on install instead
                                d.Filter = "All files (*.*)|*.*"; d.ValidateNames = false; d.CheckFileExists = false;
                                d.FileName = "Select the GloftF5HP folder";
                            }
                            if (d.ShowDialog() == DialogResult.OK)
                            {
                                if (which == 0) apkBox.Text = d.FileName;
                                else dataBox.Text = (which == 1) ? Path.GetDirectoryName(d.FileName) : d.FileName;
                            }
                        }
                    }
                };
                Controls.Add(b);
                y += 38;
            }

            installButton.Text = "Install the game";
            installButton.Location = new System.Drawing.Point(16, y + 6); installButton.Width = 170; installButton.Height = 34;
            installButton.Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
            installButton.Click += (s, e) => StartInstall();
            Controls.Add(installButton);

            playButton.Text = "Play";
            playButton.Location = new System.Drawing.Point(196, y + 6); playButton.Width = 110; playButton.Height = 34;
            playButton.Enabled = false;
            playButton.Click += (s, e) => Play();
            Controls.Add(playButton);

            bar.Location = new System.Drawing.Point(16, y + 50); bar.Width = 790; bar.Height = 20; Controls.Add(bar);
            status.Text = "Ready."; status.AutoSize = false; status.Location = new System.Drawing.Point(16, y + 76); status.Width = 790; status.Height = 22;
            Controls.Add(status);

            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
            log.Location = new System.Drawing.Point(16, y + 104); log.Width = 790; log.Height = 190;
            log.Font = new System.Drawing.Font("Consolas", 8.5f);
            Controls.Add(log);

            // defaults
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The default install folder is per-user: LocalApplicationData\Programs\Fast Five HD.
            dirBox.Text = Path.Combine(local, "Programs", "Fast Five HD");
        }

        /// <summary>
        /// Called from the worker and the builder's output threads, so it reposts itself to the UI
        /// thread; the caret is then moved to the end so the newest line stays visible.
        /// </summary>
        private void Say(string text)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Say), text); return; }
            log.AppendText(text + Environment.NewLine);
            log.SelectionStart = log.TextLength; log.ScrollToCaret();
        }

        private void SetProgress(int pct, string text)
        {
            if (InvokeRequired) { BeginInvoke(new Action<int, string>(SetProgress), pct, text); return; }
            // Clamped because ProgressBar.Value throws outside its default range of 0 to 100.
            bar.Value = Math.Max(0, Math.Min(100, pct));
            status.Text = text;
            Application.DoEvents();
        }

        /// <summary>
        /// Runs Install on a background thread so the window keeps responding; passing a null log
        /// file makes Install use the temp-folder default. Play is enabled only on success, and
        /// Install is re-enabled in every case.
        /// </summary>
        private void StartInstall()
        {
            installButton.Enabled = false;
            log.Clear();
            new Thread(delegate ()
            {
                try
                {
                    string apk = apkBox.Text.Trim();
                    string data = dataBox.Text.Trim();
                    string dir = dirBox.Text.Trim();
                    FastFiveSetup.Install(apk, data, dir,
                        s => Say(s),
                        (p, s) => SetProgress(p, s),
                        null);
                    SetProgress(100, "Done. The game is installed.");
                    BeginInvoke(new Action(() => playButton.Enabled = true));
                }
                catch (Exception e)
                {
                    // On failure the bar resets to 0 and the full exception text, including its
                    // stack, goes to the log.
                    SetProgress(0, "Failed: " + e.Message);
                    Say(e.ToString());
                }
                finally
                {
                    BeginInvoke(new Action(() => installButton.Enabled = true));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Launches fast5_win.exe from the folder currently in the install box, using it as the
        /// working directory; nothing happens if the file is missing.
        /// </summary>
        private void Play()
        {
            string exe = Path.Combine(dirBox.Text.Trim(), "fast5_win.exe");
            if (File.Exists(exe))
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe) { WorkingDirectory = dirBox.Text.Trim(), UseShellExecute = false };
                Process.Start(psi);
            }
        }
    }
}
