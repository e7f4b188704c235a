/*
 * Sandbox builds a private root folder with its own HOME, temporary folder, Mono registry folder,
 * CDN copy and launcher copy, then serves the CDN copy over HTTP on a free local port. Every
 * process goes through Start(ProcessStartInfo), which points HOME, MONO_REGISTRY_PATH and TMPDIR
 * into the root, so RegistryValue and the folder properties read back exactly what those processes
 * wrote. Output and Install watch the shared display with xdotool and click the launcher's windows
 * by name. Dispose stops the server, kills every process whose command line holds the root path,
 * and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The launcher's windows share one display, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CVLauncher.Tests
{
    /// <summary>
    /// One try of the launcher as a user makes it, through stubs/start: a fresh HOME, Mono registry
    /// and temporary folder, a copy of the CDN stand-in served on a port of its own, and a copy of
    /// the built launcher to start.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// These are key paths under the Mono registry folder, in the lower case the tests expect.
        /// </summary>
        public const string ProtocolCommand = "ClassesRoot/caravanstoriestw/shell/open/command";
        public const string UninstallEntry = "LocalMachine/software/microsoft/windows/currentversion/uninstall/caravanstoriestw";

        /// <summary>
        /// The stubs folder is found once for all sandboxes by walking up from the build output.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "cvlauncher-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        readonly Process server;

        public string Home => Path.Combine(Root, "home");
        public string Temp => Path.Combine(Root, "tmp");
        public string Cdn => Path.Combine(Root, "cdn");
        public string Launcher => Path.Combine(Root, "app", "CVLauncher.exe");
        public string InstallFolder => Path.Combine(Home, "CaravanStorys");
        public string InstalledLauncher => Path.Combine(InstallFolder, "CVLauncher.exe");
        /// <summary>
        /// This is the launcher's per-user data folder, which Mono maps under HOME/.local/share.
        /// </summary>
        public string ClientFolder => Path.Combine(Home, ".local/share/Sample Studio Ltd./CVLauncher/1.0.0.0");

        public Sandbox()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Launcher));
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Temp);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CVLauncher.exe"), Launcher);
            Shell($"cp -r {Quote(Path.Combine(Stubs, "cdn"))} {Quote(Cdn)}");

            // Binding port 0 makes the system pick a free port. The listener is then closed so the
            // HTTP server can bind that number.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // exec makes bash become python itself, so killing server stops the HTTP server and
            // not just a shell.
            server = Process.Start(new ProcessStartInfo("bash", "-c " + Quote($"exec python3 -m http.server --bind 127.0.0.1 --directory {Quote(Cdn)} {Port} >/dev/null 2>&1")) { UseShellExecute = false });
            // Each try opens and closes a connection, and the constructor stops when the server
            // can accept.
            WaitFor(() => { try { new System.Net.Sockets.TcpClient("127.0.0.1", Port).Close(); return true; } catch (System.Net.Sockets.SocketException) { return false; } }, "the CDN stand-in to listen");
        }

        public string Url(string path) => $"http://127.0.0.1:{Port}/{path}";

        public void SetCdnFile(string path, string text) => File.WriteAllText(Path.Combine(Cdn, path), text);

        /// <summary>Writes CVLauncher.ini beside the build's copy: the given settings, then the CDN's URLs as stubs/start writes them.</summary>
        public void WriteIni(params string[] settings)
        {
            // The section line comes first, then the caller's settings, then the CDN URLs.
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(Launcher), "CVLauncher.ini"), new[] { "[generic]" }.Concat(settings).Concat(new[]
            {
                "LauncherVerURL=" + Url("gate/prd/windows/launcher_version.json"),
                "ClientVerURL=" + Url("gate/prd/windows/version.json"),
                "ClientURL=" + Url("app/windows/latest.zip"),
                "LuncherURL=" + Url("launcher/windows/CVLauncher.exe"),
                "MastersURL=" + Url("portal/"),
            }));
        }

        /// <summary>Starts a launcher copy through stubs/start.</summary>
        public Process Start(string launcher, params string[] args)
        {
            // Each word, including the stubs/start path, is single-quoted, so arguments with
            // spaces or quotes reach the launcher unchanged.
            var psi = new ProcessStartInfo("bash", string.Join(" ", new[] { Path.Combine(Stubs, "start") }.Concat(args).Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables["LAUNCHER"] = launcher;
            psi.EnvironmentVariables["CDN_PORT"] = Port.ToString();
            return Start(psi);
        }

        public Process Start(ProcessStartInfo psi)
        {
            // Every process started here, not only launchers, gets the sandbox's HOME, registry
            // and temporary folder.
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            psi.EnvironmentVariables["TMPDIR"] = Temp;
            return Process.Start(psi);
        }

        /// <summary>
        /// Runs a launcher copy until it and all it starts have ended (they share its output), and
        /// presses OK on each message box it shows. Returns what they printed.
        /// </summary>
        public string Run(string launcher, out int messages, params string[] args)
        {
            return Output(Start(launcher, args), out messages);
        }

        public string Run(string launcher, params string[] args)
        {
            int messages;
            string output = Run(launcher, out messages, args);
            Assert.Equal(0, messages);
            return output;
        }

        public string Output(Process process, out int messages)
        {
            // The read ends only when every process holding the output pipe has closed it. That
            // includes programs the launcher started, which inherit it.
            var read = process.StandardOutput.ReadToEndAsync();
            var boxes = new HashSet<string>();
            // The loop polls every 300 ms and fails after a minute. A folder dialog here fails the
            // test because Output is used where no install is expected.
            for (int waited = 0; !read.Wait(300); waited += 300)
            {
                Assert.True(waited < 60000, "still running after a minute");
                Assert.Empty(Windows("Browse For Folder"));
                foreach (string box in Windows("OK"))
                {
                    // A set of window ids counts a box seen in two polls only once, so messages is
                    // the number of distinct boxes.
                    boxes.Add(box);
                    Click(box);
                }
            }
            messages = boxes.Count;
            return read.Result;
        }

        /// <summary>Starts the build's copy with nothing registered and answers the folder dialog with HOME ("Personal") and the button.</summary>
        public string Install(string button = "OK")
        {
            var process = Start(Launcher);
            var read = process.StandardOutput.ReadToEndAsync();
            string dialog = WaitForWindow("Browse For Folder");
            System.Threading.Thread.Sleep(500); // lets it draw its folders before the click
            // Clicking at 100, 102 inside the dialog picks the folder entry that the install test
            // expects, HOME/CaravanStorys. The sleep before it lets the list draw first.
            Click(dialog, 100, 102);
            Click(WaitForWindow(button));
            // The install's output is returned only after the launcher and what it started have
            // closed the pipe.
            Assert.True(read.Wait(60000), "the install is still running after a minute");
            return read.Result;
        }

        public string RegistryValue(string key, string name)
        {
            // Mono keeps each registry key as a folder, with its values in values.xml.
            string file = Path.Combine(Root, "registry", key, "values.xml");
            if (!File.Exists(file))
            {
                return null;
            }
            // This returns the first value element whose name attribute matches, or null when none
            // does. The default value uses the empty name.
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        public static string WaitForWindow(string name)
        {
            string window = null;
            // The lambda stores the first match, so the id found is the one returned.
            WaitFor(() => (window = Windows(name).FirstOrDefault()) != null, "a window named " + name);
            return window;
        }

        /// <summary>The visible windows with this name. Mono gives each control a window named by its text.</summary>
        public static IEnumerable<string> Windows(string name)
        {
            // The pattern "." matches every visible window, and each is printed as "id name".
            string list = Shell("for w in $(xdotool search --onlyvisible --name .); do echo \"$w $(xdotool getwindowname $w)\"; done");
            // The name after the first space must match exactly. ToList fixes the result, so the
            // shell runs once per call.
            return list.Split('\n').Where(line => line.Length > 0 && line.Substring(line.IndexOf(' ') + 1) == name).Select(line => line.Substring(0, line.IndexOf(' '))).ToList();
        }

        public static void Click(string window, int x = 10, int y = 10)
        {
            // The coordinates are relative to the window's top-left corner.
            Shell($"xdotool mousemove --window {window} {x} {y} click 1");
        }

        public static string Shell(string script)
        {
            using (var process = Process.Start(new ProcessStartInfo("bash", "-c " + Quote(script)) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static void WaitFor(Func<bool> done, string what)
        {
            // The loop polls every 100 ms and fails the test with what it was waiting for once a
            // minute has passed.
            for (int waited = 0; !done(); waited += 100)
            {
                Assert.True(waited < 60000, "waited a minute for " + what);
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>Quotes for Mono's argument parsing, which follows the shell's.</summary>
        static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";

        static string FindStubs()
        {
            // The walk goes up parent by parent until a folder holds stubs/start, and throws if
            // the file system root is passed.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "start")))
                {
                    return Path.Combine(dir.FullName, "stubs");
                }
            }
            throw new DirectoryNotFoundException("stubs/start");
        }

        public void Dispose()
        {
            // The server is stopped first. pkill -f then ends anything whose command line holds
            // Root, such as launchers, clients or the renamed sleep, before the folder is deleted.
            server.Kill();
            server.WaitForExit();
            Process.Start(new ProcessStartInfo("pkill", "-f " + Quote(Root)) { UseShellExecute = false }).WaitForExit();
            Shell($"rm -rf {Quote(Root)}");
        }
    }
}
