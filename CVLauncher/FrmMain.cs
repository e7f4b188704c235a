/*
 * Shows one dialog in one of three modes chosen at construction. GAMEUPDATE and LAUNCHUPDATE start
 * a Download in Load and drive the progress bar from its callback. On completion, a worker thread
 * either unpacks the client zip into CustomString.ClientDirectory or writes and runs an elevated
 * batch file that replaces the launcher executable and restarts it. INSTALL hides the form, asks
 * for a folder, stores it in Configure.Instance.ClientInstallFolder and closes. Main reads the
 * outcome from DialogResult.
 */
using System;

namespace CVLauncher
{
    public partial class FrmMain : System.Windows.Forms.Form
    {
        public enum EMODE
        {
            INSTALL,
            GAMEUPDATE,
            LAUNCHUPDATE
        }

        EMODE showMode;
        /// <summary>
        /// Written by the worker threads and read on the UI thread in FormClosing.
        /// </summary>
        volatile bool isInstalling;
        /// <summary>
        /// Temp path returned by Download.Start, used by the install steps and by FormClosing.
        /// </summary>
        string downloadFile;

        Download download;

        public FrmMain(EMODE mode)
        {
            showMode = mode;
            InitializeComponent();
        }

        private void CmdBreak_Click(object sender, EventArgs e)
        {
            if (download == null)
            {
                return;
            }
            // Disposing cancels an active transfer and deletes its temp file.
            download.Dispose();
            download = null;
        }

        private void FrmMain_Shown(object sender, EventArgs e)
        {
           
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {

            Text = CustomString.AppName;
            switch (showMode)
            {
                case EMODE.GAMEUPDATE:
                    
                    LblDesc.Text = CustomString.Msg_ClientDownliading;
                    LblPercent.Text = "0";

                    download = new Download();
                    
                    PrgBar.Minimum = 0;
                    PrgBar.Maximum = 100;
                    PrgBar.Value = 0;
                    // WebClient raises its events on the synchronization context captured here on
                    // the UI thread, so DownloadProgress can touch the controls directly.
                    downloadFile = download.Start(CustomString.ClientURL, DownloadProgress);
                    break;
                case EMODE.LAUNCHUPDATE:
                    
                    LblDesc.Text = CustomString.Msg_LuncherDownloading;
                    LblPercent.Text = "0";

                    download = new Download();

                    PrgBar.Minimum = 0;
                    PrgBar.Maximum = 100;
                    PrgBar.Value = 0;
                    downloadFile = download.Start(CustomString.LuncherURL, DownloadProgress);
                    break;

                case EMODE.INSTALL:
                    
                    // This mode never shows the form: it sets DialogResult and closes from inside
                    // Load.
                    Visible = false;
                    FldBrows.Description = CustomString.Msg_SelectInstallFolder;
                    FldBrows.SelectedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                    FldBrows.RootFolder = System.Environment.SpecialFolder.MyComputer;
                    if (FldBrows.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        DialogResult = System.Windows.Forms.DialogResult.No;
                    }
                    else
                    {
                        // Uses forward slashes and a trailing slash; for example, "C:\Program
                        // Files" becomes "C:\Program Files/<AppFolder>/". Main calls
                        // InstallLauncher only when the result is OK.
                        Configure.Instance.ClientInstallFolder = string.Format("{0}/{1}/",FldBrows.SelectedPath, CustomString.AppFolder);
                        System.IO.Directory.CreateDirectory(Configure.Instance.ClientInstallFolder);
                        DialogResult = System.Windows.Forms.DialogResult.OK;
                    }
                    Close();
                    break;

            }
        }

        /// <summary>
        /// ダウンロードの進行状態
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="arg"></param>
        void DownloadProgress(Download sender, Download.ProgressArg arg)
        {
            if (arg.isAbort)
            {
                Enabled = false;

                System.Windows.Forms.MessageBox.Show(CustomString.Msg_DownloadFileBroken, Text);

                //無効なままでは閉じられない環境（Mono）があるため戻してから閉じる
                Enabled = true;
                Close();
                return;
            }

            //サイズ不明（-1）や進捗通知のないまま完了（0）の場合は進捗を更新しない
            if (arg.end > 0)
            {
                // Multiplying in long before dividing keeps small fractions; for example, 512 of
                // 2048 bytes gives 51200 / 2048 = 25.
                PrgBar.Value = (int)((arg.current*100)/arg.end);
            }
            LblPercent.Text = string.Format("{0}%", PrgBar.Value);

            if (arg.isComp)
            {
                // Set before the thread starts so that FormClosing refuses to close while
                // installing.
                isInstalling = true;

                LblDesc.Text = CustomString.Msg_Installing;
                switch (showMode)
                {
                    case EMODE.GAMEUPDATE:
                        // The install runs on a background thread, and both workers return to the
                        // UI thread through Invoke to close the form.
                        new System.Threading.Thread(ClientInstall).Start();
                        break;
                    case EMODE.LAUNCHUPDATE:
                        new System.Threading.Thread(LauncherUpdate).Start();
                        break;
                }
            }
        }

        /// <summary>
        /// 自分のアップデート
        /// </summary>
        void LauncherUpdate()
        {
            var result = System.Windows.Forms.DialogResult.OK;
            try
            {
                string tempFile = System.IO.Path.GetTempFileName();
                // For example, "...\tmp1.tmp" gives "...\tmp1.tmp.bat". The batch deletes the
                // empty temp file, waits 2 seconds so this process can exit, moves the download
                // over the installed launcher, starts it with the original arguments and deletes
                // itself.
                string batPath = string.Format("{0}.bat", tempFile);
                // Set only by ReadRegist, so it is empty when the protocol was not registered.
                string installPath = Configure.Instance.RegistLaunchPath;

                string bat = string.Format("@del \"{0}\"\r\n@timeout /t 2\r\nmove /y \"{1}\" \"{2}\"\r\n@\"{3}\" {4}\r\n@del \"{5}\"", tempFile,downloadFile, installPath, installPath, Program.Params(), batPath);
                System.IO.File.WriteAllText(batPath, bat);

                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.FileName = batPath;
                psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show(CustomString.Msg_DownloadFileBroken);
                result = System.Windows.Forms.DialogResult.No;
            }

            // Cleared before Invoke so that the Close inside it is not cancelled by FormClosing.
            isInstalling = false;
            Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                DialogResult = result;
                Close();
            }));
        }

        void ClientInstall()
        {
            var result = System.Windows.Forms.DialogResult.OK;
            try
            {
                var baseDir = System.IO.Path.GetFullPath(CustomString.ClientDirectory);
                // The trailing separator stops the prefix check below from accepting a sibling
                // folder, such as "...\Client2" when the base is "...\Client".
                if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += System.IO.Path.DirectorySeparatorChar;
                }

                using (var stream = new System.IO.FileStream(downloadFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var archive = new System.IO.Compression.ZipArchive(stream))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(CustomString.ClientDirectory, entry.FullName));
                        // An entry resolving outside the base folder, such as "../x.dll", aborts
                        // the whole install with IOException; entries already extracted stay on
                        // disk.
                        if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new System.IO.IOException(string.Format("Invalid entry path: {0}", entry.FullName));
                        }
                        // An empty Name means a directory entry, whose FullName ends in '/'.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            if (!System.IO.Directory.Exists(path))
                            {
                                System.IO.Directory.CreateDirectory(path);
                            }
                        }
                        else
                        {
                            //フォルダのエントリを持たないzipもあるため親フォルダを作る
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                            // Overwrites files from an earlier install.
                            System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, path, true);
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show(CustomString.Msg_DownloadFileBroken);
                result = System.Windows.Forms.DialogResult.No;
            }
            isInstalling = false;
            Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                DialogResult = result;
                Close();
            }));
        }

        private void FrmMain_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (isInstalling)
            {
                // Closing is refused while a worker thread is installing.
                e.Cancel = true;
                return;
            }
            if (downloadFile != null)
            {
                if(System.IO.File.Exists(downloadFile))
                {
                    if (download != null)
                    {
                        download.Dispose();
                    }
                    
                    try
                    {
                        // In LAUNCHUPDATE the batch file moves the downloaded file into place, so
                        // it must not be deleted here.
                        if (showMode != EMODE.LAUNCHUPDATE)
                        {
                            System.IO.File.Delete(downloadFile);
                        }
                    }
                    catch (Exception)
                    {
                            
                    }
                }
            }
        }
    }
}
