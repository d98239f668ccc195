using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The kiosk listens on fixed ports (web 8080, discovery 19091): one program run at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs a program's build output from a temporary copy, never the output itself.</summary>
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
                CopyFile(f, t);
            }
            return dst;
        }

        /// <summary>
        /// Starts DIR/EXE under mono in DIR, with output captured (Output). Each DIR is a machine of
        /// its own: the machine-wide folders and registry the programs write (licence anchors,
        /// printer mirrors) lie under DIR/.machine, /usr/share/SelfOrdering bound there in a
        /// mount namespace of the process. The kiosk reaches the licence stand-in (LicServer).
        /// </summary>
        public static Process Start(string dir, string exe, string args, IDictionary<string, string> env = null)
        {
            string m = Path.Combine(dir, ".machine");
            foreach (var sub in new[] { "share", "home", "registry" }) Directory.CreateDirectory(Path.Combine(m, sub));
            Directory.CreateDirectory("/usr/share/SelfOrdering");
            var psi = new ProcessStartInfo("unshare", "-m --propagation private sh -c 'mount --bind \"$0\" /usr/share/SelfOrdering && exec mono \"$@\"' \""
                + Path.Combine(m, "share") + "\" \"" + Path.Combine(dir, exe) + "\" " + args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["HOME"] = Path.Combine(m, "home");
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(m, "home", ".local", "share");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(m, "home", ".config");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m, "registry");
            psi.EnvironmentVariables["LIC_SERVER"] = LicServer;
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = Process.Start(psi);
            var output = new System.Text.StringBuilder();
            lock (Output) Output[p] = output;
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>
        /// Copies through streams: Mono's File.Copy (sendfile) was seen to spin for good in the middle
        /// of a file here.
        /// </summary>
        public static void CopyFile(string from, string to)
        {
            using (var i = File.OpenRead(from)) using (var o = File.Create(to)) i.CopyTo(o);
        }

        /// <summary>What a process started by Start wrote to stdout and stderr so far.</summary>
        static readonly Dictionary<Process, System.Text.StringBuilder> Output = new Dictionary<Process, System.Text.StringBuilder>();
        public static string OutputOf(Process p) { lock (Output) { System.Text.StringBuilder b; if (!Output.TryGetValue(p, out b)) return ""; lock (b) return b.ToString(); } }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Starts stubs/SCRIPT ARGS with Debian's python3 (it sees the python3-* packages .ci/run
        /// installs); the caller kills it.
        /// </summary>
        public static Process StartStub(string script, string args)
        {
            var psi = new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(Root, "stubs", script) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        static string _licServer;
        /// <summary>URL of the refusing licence stand-in, started once for the test run.</summary>
        public static string LicServer
        {
            get
            {
                lock (Output)
                {
                    if (_licServer == null)
                    {
                        int port = FreePort();
                        var p = StartStub("licence_server.py", port.ToString());
                        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { p.Kill(); } catch { } };
                        WaitPort(port);
                        _licServer = "http://127.0.0.1:" + port;
                    }
                    return _licServer;
                }
            }
        }

        /// <summary>Waits up to 20 s until something listens on 127.0.0.1:PORT.</summary>
        public static void WaitPort(int port)
        {
            for (int i = 0; i < 200; i++)
            {
                try { using (var c = new System.Net.Sockets.TcpClient("127.0.0.1", port)) return; }
                catch { System.Threading.Thread.Sleep(100); }
            }
            throw new TimeoutException("nothing listens on port " + port);
        }

        // ---- windows on the test's X display (xdotool; Mono gives each control a window named by its text) ----
        public static string Sh(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
        }
        /// <summary>Visible X windows: id → name.</summary>
        public static Dictionary<string, string> Windows()
        {
            var d = new Dictionary<string, string>();
            foreach (var id in Sh("xdotool", "search --onlyvisible --name ''").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                d[id] = Sh("xdotool", "getwindowname " + id).TrimEnd('\n');
            return d;
        }
        public static Dictionary<string, string> WaitWindows(Process p, params string[] names)
        {
            var w = Windows();
            for (int i = 0; i < 150 && !names.All(w.ContainsValue); i++) { Assert.False(p.HasExited, OutputOf(p)); Thread.Sleep(300); w = Windows(); }
            Assert.True(names.All(w.ContainsValue), "windows: " + string.Join("|", w.Values));
            return w;
        }
        public static void Click(Dictionary<string, string> windows, string name)
        {
            Sh("xdotool", "mousemove --window " + windows.First(kv => kv.Value == name).Key + " 5 5 click 1");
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
