/*
 * These tests set up one condition each by changing the CDN copy, the settings file or the running
 * processes, then check how the launcher reacts. Most checks are on the number of message boxes
 * Output clicked and on the printed text. A broken download is followed by the client failing to
 * start, which falls back to the portal. That is why several tests expect two boxes and the portal
 * line. Version comparison is tested directly on VersionInfo, without a launcher.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CVLauncher.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        static VersionInfo Version(int major, int minor, int revision)
        {
            // Doubled braces are literal in the interpolated string. Version(1, 2, 3) yields
            // {"master_version":{"major":1,"minor":2,"revision":3}}.
            return VersionInfo.CreateFromJson($"{{\"master_version\":{{\"major\":{major},\"minor\":{minor},\"revision\":{revision}}}}}");
        }

        [Fact]
        public void VersionsCompareByMajorThenMinorThenRevision()
        {
            // Minor 2 against 10 checks that parts compare as numbers; as text "10" would sort
            // before "2".
            Assert.True(Version(1, 2, 3).CompareTo(Version(1, 10, 0)) < 0);
            Assert.True(Version(2, 0, 0).CompareTo(Version(1, 999, 999)) > 0);
            Assert.True(Version(1, 0, 9).CompareTo(Version(1, 0, 10)) < 0);
            // The local launcher's own version is 0.0.3. Other tests rely on that to make the
            // CDN's copy newer.
            Assert.Equal(0, Version(0, 0, 3).CompareTo(VersionInfo.CreateLocalLauncher()));
        }

        [Fact]
        public void UpToDateClientStartsWithoutDownloading()
        {
            using (var box = new Sandbox())
            {
                string zip = Path.Combine(box.Cdn, "app/windows/latest.zip");
                // The client is unpacked in advance and the zip is deleted, so any download would
                // fail with a message box. Run allows none, so the test proves nothing was
                // fetched.
                ZipFile.ExtractToDirectory(zip, box.ClientFolder);
                File.Delete(zip);

                Assert.Equal("Caravan.exe --link_login_token abc\n", box.Run(box.Launcher, "caravanstoriestw:abc"));
            }
        }

        [Fact]
        public void UnreadableVersionFileStopsWithTheConnectionMessage()
        {
            using (var box = new Sandbox())
            {
                // Text that cannot be parsed as the version file stops the launcher after one box
                // and before anything is printed or saved.
                box.SetCdnFile("gate/prd/windows/launcher_version.json", "not json");

                int messages;
                string output = box.Run(box.Launcher, out messages, "caravanstoriestw:abc");

                Assert.Equal(1, messages);
                Assert.Equal("", output);
                Assert.False(File.Exists(Path.Combine(box.ClientFolder, "latest.json")));
            }
        }

        [Fact]
        public void ZipEntryOutsideTheClientFolderIsRefused()
        {
            using (var box = new Sandbox())
            {
                string zip = Path.Combine(box.Cdn, "app/windows/latest.zip");
                File.Delete(zip);
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    // A single entry whose name climbs out of the target folder must not be
                    // written outside the client folder.
                    archive.CreateEntry("../escaped.txt");
                }

                int messages;
                string output = box.Run(box.Launcher, out messages, "caravanstoriestw:abc");

                Assert.False(File.Exists(Path.Combine(box.ClientFolder, "../escaped.txt")));
                // The broken download, then the client that can't start, which opens the portal.
                Assert.Equal(2, messages);
                Assert.Equal("browser: " + box.Url("portal/") + "\n", output);
            }
        }

        [Fact]
        public void EmptyClientDownloadIsReportedBroken()
        {
            using (var box = new Sandbox())
            {
                // A zero-byte zip on the CDN counts as a broken download, just like the escaping
                // entry.
                box.SetCdnFile("app/windows/latest.zip", "");

                int messages;
                string output = box.Run(box.Launcher, out messages, "caravanstoriestw:abc");

                // The broken download, then the client that can't start, which opens the portal.
                Assert.Equal(2, messages);
                Assert.Equal("browser: " + box.Url("portal/") + "\n", output);
            }
        }

        [Fact]
        public void CancelStopsTheDownloadWithTheMessageAndGoesOn()
        {
            using (var box = new Sandbox())
            {
                // A client zip that starts and then stalls, as a slow CDN does.
                var stalled = new TcpListener(IPAddress.Loopback, 0);
                stalled.Start();
                new System.Threading.Thread(() =>
                {
                    using (var client = stalled.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        // The header promises 10,000,000 bytes and 100,000 are sent. That is
                        // 100000 / 10000000 = 1%, which is the progress text waited for below.
                        byte[] header = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 10000000\r\n\r\n");
                        stream.Write(header, 0, header.Length);
                        stream.Write(new byte[100000], 0, 100000);
                        // The thread keeps reading until the launcher drops the connection, so the
                        // stall lasts until the download is cancelled. The thread is a background
                        // one so it does not hold the test run open.
                        while (stream.Read(new byte[4096], 0, 4096) > 0)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();
                // ClientURL points the client download at the stalling listener's port.
                box.WriteIni($"ClientURL=http://127.0.0.1:{((IPEndPoint)stalled.LocalEndpoint).Port}/latest.zip");

                Process launcher = box.Start(box.Launcher, "caravanstoriestw:abc");
                Sandbox.WaitForWindow("1%");
                // Clicking that window ends the stalled download. From there the launcher goes on
                // as after any broken download.
                Sandbox.Click(Sandbox.WaitForWindow("中止"));
                int messages;
                string output = box.Output(launcher, out messages);
                stalled.Stop();

                // The broken download, then the client that can't start, which opens the portal.
                Assert.Equal(2, messages);
                Assert.Equal("browser: " + box.Url("portal/") + "\n", output);
                // Nothing is left in the temporary folder, so the partial download is removed
                // after the cancel.
                Assert.Empty(Directory.GetFiles(box.Temp));
            }
        }

        [Fact]
        public void CancelledFolderDialogInstallsNothing()
        {
            using (var box = new Sandbox())
            {
                // Answering the folder dialog with Cancel prints nothing, creates no folder and
                // writes no protocol key.
                Assert.Equal("", box.Install("Cancel"));

                Assert.False(Directory.Exists(box.InstallFolder));
                Assert.Null(box.RegistryValue(Sandbox.ProtocolCommand, ""));
            }
        }

        [Fact]
        public void UnregisterFromAnotherCopyChangesNothing()
        {
            using (var box = new Sandbox())
            {
                box.Install();

                // -unreg from a copy outside the install folder leaves the keys and the installed
                // launcher in place.
                box.Run(box.Launcher, "-unreg");

                Assert.NotNull(box.RegistryValue(Sandbox.ProtocolCommand, ""));
                Assert.NotNull(box.RegistryValue(Sandbox.UninstallEntry, "UninstallString"));
                Assert.True(File.Exists(box.InstalledLauncher));
            }
        }

        [Fact]
        public void RunningClientEndsTheLauncherAtOnce()
        {
            using (var box = new Sandbox())
            {
                string client = Path.Combine(box.Root, "Caravan");
                // A copy of sleep named Caravan gives a running process with the client's name.
                // Dispose frees only the handle, and Sandbox.Dispose later kills it through pkill,
                // because its path lies under Root.
                Sandbox.Shell($"cp /bin/sleep '{client}'");
                Process.Start(client, "60").Dispose();

                // Nothing is registered: without the running client the install window would show.
                Assert.Equal("", box.Run(box.Launcher));
            }
        }
    }
}
