/*
 * Each test makes a fresh Sandbox, drives a launcher copy through one job from its start, and
 * checks the files, the Mono registry values and the exact text printed by the launcher and the
 * programs it started. A test that needs the registered copy in the install folder calls Install
 * first. The other tests start the build's copy with nothing registered. Run fails the test if any
 * message box appears. The uninstall test starts its own process and uses Output to count the
 * boxes.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CVLauncher.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, each from its start.</summary>
    public class JobTests
    {
        [Fact]
        public void InstallCopiesTheLauncherRegistersTheProtocolAndOpensThePortal()
        {
            using (var box = new Sandbox())
            {
                string output = box.Install();

                Assert.True(File.Exists(box.InstalledLauncher));
                // The expected command keeps the double slash between the install folder and
                // CVLauncher.exe, so it must match the stored text exactly, not an equivalent
                // path.
                Assert.Equal($"\"{box.InstallFolder}//CVLauncher.exe\" \"%1\"", box.RegistryValue(Sandbox.ProtocolCommand, ""));
                Assert.Equal($"{box.InstallFolder}//CVLauncher.exe -unreg", box.RegistryValue(Sandbox.UninstallEntry, "UninstallString"));
                Assert.Equal("CaravanStorys", box.RegistryValue(Sandbox.UninstallEntry, "DisplayName"));
                // Install returns what was printed, and after a fresh install that is only the
                // portal line, so the client is not started.
                Assert.Equal("browser: " + box.Url("portal/") + "\n", output);
            }
        }

        [Fact]
        public void RegisteredLauncherOnlyOpensThePortal()
        {
            using (var box = new Sandbox())
            {
                box.Install();

                // With the protocol already registered, a second start of the build's copy shows
                // no folder dialog, because Output fails on one.
                Assert.Equal("browser: " + box.Url("portal/") + "\n", box.Run(box.Launcher));
            }
        }

        [Fact]
        public void ProtocolLinkDownloadsTheClientAndStartsItWithTheToken()
        {
            using (var box = new Sandbox())
            {
                // The token is percent-decoded before the client gets it. For example,
                // to%20%20%22ken%22 becomes to  "ken", with both spaces kept and the quotes
                // restored.
                string output = box.Run(box.Launcher, "caravanstoriestw:to%20%20%22ken%22");

                Assert.Equal("Caravan.exe --link_login_token to  \"ken\"\n", output);
                Assert.True(File.Exists(Path.Combine(box.ClientFolder, "Caravan_Data/level")));
                // latest.json must be byte-equal to the CDN's version.json, which records which
                // client build was unpacked.
                Assert.Equal(File.ReadAllText(Path.Combine(box.Cdn, "gate/prd/windows/version.json")), File.ReadAllText(Path.Combine(box.ClientFolder, "latest.json")));
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(box.Launcher), "CLRPlugin.dll")));
            }
        }

        [Fact]
        public void NewerLauncherIsDownloadedSwappedInAndRestartedWithTheSameArguments()
        {
            using (var box = new Sandbox())
            {
                box.Install();
                // The local launcher's version is 0.0.3, as the version test shows, so 0.0.4 is
                // one revision newer and triggers the download.
                box.SetCdnFile("gate/prd/windows/launcher_version.json", "{\"master_version\":{\"major\":0,\"minor\":0,\"revision\":4}}");

                string output = box.Run(box.InstalledLauncher, "caravanstoriestw:abc");

                // The downloaded CVLauncher.exe is a program that echoes its own name and
                // arguments. This line shows that it replaced the installed copy and got the same
                // link.
                Assert.Equal("CVLauncher.exe caravanstoriestw:abc\n", output);
                Assert.Equal(File.ReadAllBytes(Path.Combine(box.Cdn, "launcher/windows/CVLauncher.exe")), File.ReadAllBytes(box.InstalledLauncher));
            }
        }

        [Fact]
        public void UnregisterFromTheInstalledCopyRemovesTheKeysAndTheFolder()
        {
            using (var box = new Sandbox())
            {
                box.Install();

                box.Run(box.InstalledLauncher, "-unreg");

                // RegistryValue gives null both when the key's values.xml is gone and when the
                // name is missing.
                Assert.Null(box.RegistryValue(Sandbox.ProtocolCommand, ""));
                Assert.Null(box.RegistryValue(Sandbox.UninstallEntry, "UninstallString"));
                Assert.False(Directory.Exists(box.InstallFolder));
            }
        }

        [Fact]
        public void RestartWaitsForTheProcessItIsGiven()
        {
            using (var box = new Sandbox())
            using (var earlier = Process.Start("sleep", "3"))
            {
                // The launcher is told to wait for the sleep process before doing its -unreg job.
                // Once Run returns, the three-second sleep must have ended.
                box.Run(box.Launcher, "-pid", earlier.Id.ToString(), "-unreg");

                Assert.True(earlier.HasExited);
            }
        }

        [Fact]
        public void SettingsFileOverridesTheDefaults()
        {
            using (var box = new Sandbox())
            {
                // The settings line comes before the URLs WriteIni adds, and it swaps
                // --link_login_token for --token in the client's arguments.
                box.WriteIni("ClientArgPref=--token");

                Assert.Equal("Caravan.exe --token abc\n", box.Run(box.Launcher, "caravanstoriestw:abc"));
            }
        }

        [Fact]
        public void UninstallRemovesTheGameFilesAndFolders()
        {
            using (var box = new Sandbox())
            {
                // The uninstaller and its custom action DLL are copied into a folder of their own,
                // so that the Caravan_Data and clv.dat beside it are the ones it should remove.
                string beside = Path.Combine(box.Root, "installer");
                Directory.CreateDirectory(beside);
                foreach (string file in new[] { "Uninstall.exe", "InstallerCustomAction.dll" })
                {
                    File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(beside, file));
                }
                string localLow = Path.Combine(box.Home, ".local/shareLow");
                string[] removed =
                {
                    Path.Combine(localLow, "Unity/WebPlayer/Cache/SAMPLE STUDIO LTD__CARAVAN/data"),
                    Path.Combine(localLow, "SAMPLE STUDIO LTD_/CARAVAN/save"),
                    Path.Combine(beside, "Caravan_Data/level"),
                    Path.Combine(box.ClientFolder, "Caravan_Data/level"),
                };
                foreach (string folder in removed)
                {
                    Directory.CreateDirectory(folder);
                }
                File.WriteAllText(Path.Combine(beside, "clv.dat"), "");
                File.WriteAllText(Path.Combine(box.ClientFolder, "latest.json"), "");
                File.WriteAllText(Path.Combine(box.ClientFolder, "other.txt"), "");

                var psi = new ProcessStartInfo("mono", Path.Combine(beside, "Uninstall.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
                // The uninstaller runs under Mono with winapi.so preloaded. MONO_IOMAP=all lets
                // Windows-style paths resolve on this file system.
                psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Sandbox.Stubs, "winapi.so");
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                int messages;
                box.Output(box.Start(psi), out messages);

                Assert.Equal(0, messages);
                foreach (string folder in removed)
                {
                    // Each created path's parent folder must be gone, not just the leaf folder.
                    // For example, Cache/…__CARAVAN must be gone, not only its data folder.
                    Assert.False(Directory.Exists(Path.GetDirectoryName(folder)), folder);
                }
                Assert.False(File.Exists(Path.Combine(beside, "clv.dat")));
                Assert.False(File.Exists(Path.Combine(box.ClientFolder, "latest.json")));
                // Only the client's own files go: latest.json and Caravan_Data are removed while
                // other.txt stays.
                Assert.True(File.Exists(Path.Combine(box.ClientFolder, "other.txt")));
                // The uninstall must leave no batch file behind in the sandbox's temporary folder.
                Assert.Empty(Directory.GetFiles(box.Temp, "*.bat"));
            }
        }
    }
}
