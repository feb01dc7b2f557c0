// Stand-in for fast5build.exe, the outside builder that ports the game from its APK and data
// folder; the real builder, its toolchain and the built game can't be had here. It does only
// the build that Install asks for: the pcode tables are read, never made (--skip-pcode), and
// the game is not started (--no-run). Copied into the install folder as fast5_win.exe it is
// also the stand-in for the built game, which reports the data files beside it.
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

internal static class Program
{
    private static int Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        if (string.Equals(Path.GetFileName(self), "fast5_win.exe", StringComparison.OrdinalIgnoreCase))
        {
            string res = Path.Combine(Path.GetDirectoryName(self), "res");
            int found = Directory.Exists(res) ? Directory.GetFiles(res, "*", SearchOption.AllDirectories).Length : 0;
            Console.WriteLine("Fast Five HD (stand-in game): " + found + " data files in " + res);
            return 0;
        }

        try
        {
            string apk = null, data = null, install = null;
            bool skipPcode = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--apk": apk = Value(args, ref i); break;
                    case "--data": data = Value(args, ref i); break;
                    case "--install": install = Value(args, ref i); break;
                    case "--skip-pcode": skipPcode = true; break;
                    case "--no-run": break;
                }
            }
            if (apk == null || data == null || install == null)
                throw new ArgumentException("usage: fast5build --apk <file> --data <folder> --install <folder> --skip-pcode [--no-run]");
            if (!skipPcode) throw new ArgumentException("this stand-in cannot make the pcode tables; pass --skip-pcode");

            // The work folder is the current directory; FAST5_WORK names the same folder.
            string work = Environment.GetEnvironmentVariable("FAST5_WORK") ?? Directory.GetCurrentDirectory();
            foreach (string name in new[] { "pcode_all.tsv", "pcode_extra.tsv" })
            {
                string table = Path.Combine(work, "analysis", "reports", name);
                if (!File.Exists(table)) throw new FileNotFoundException("missing pcode table " + table);
                int rows = 0;
                foreach (string line in File.ReadAllLines(table)) if (line.Trim().Length > 0) rows++;
                Console.WriteLine("pcode: " + name + ": " + Math.Max(0, rows - 1) + " rows");
            }

            using (ZipArchive zip = ZipFile.OpenRead(apk))
                Console.WriteLine("apk: " + zip.Entries.Count + " entries in " + apk);

            string from = Path.Combine(data, "res");
            string to = Path.Combine(install, "res");
            if (!Directory.Exists(from)) throw new DirectoryNotFoundException("no res folder in " + data);
            string[] files = Directory.GetFiles(from, "*", SearchOption.AllDirectories);
            foreach (string f in files)
            {
                string dest = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(f, dest, true);
            }
            Console.WriteLine("data: copied " + files.Length + " files to " + to);

            string game = Path.Combine(install, "fast5_win.exe");
            File.Copy(self, game, true);
            Console.WriteLine("game: wrote " + game);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("fast5build: " + e.Message);
            return 1;
        }
    }

    private static string Value(string[] args, ref int i)
    {
        if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + args[i]);
        return args[++i];
    }
}
