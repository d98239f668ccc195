using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Runs a program's build output from a temporary copy, as BUILD.md asks.</summary>
    internal static class TestUtil
    {
        public static string Root
        {
            get
            {
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "Kiosk.sln"))) d = d.Parent;
                return d.FullName;
            }
        }

        /// <summary>Copies PROJECTDIR/bin/Debug/net48 to a new temporary folder and returns it.</summary>
        public static string CopyOutput(string projectDir)
        {
            string src = Path.Combine(Root, projectDir, "bin", "Debug", "net48");
            string dst = Path.Combine(Path.GetTempPath(), "kiosktest_" + Guid.NewGuid().ToString("N"));
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string t = Path.Combine(dst, f.Substring(src.Length).TrimStart('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t);
            }
            return dst;
        }

        /// <summary>Starts DIR/EXE under mono in DIR, with output captured.</summary>
        public static Process Start(string dir, string exe, string args, IDictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, exe) + "\" " + args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>Runs to the end (killed after timeoutMs) and returns the exit code.</summary>
        public static int Run(string dir, string exe, string args, int timeoutMs, IDictionary<string, string> env = null)
        {
            using (var p = Start(dir, exe, args, env))
            {
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException(exe + " " + args); }
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
