/*
 * On uninstall, builds a batch script of delete commands for two per-user data folders and for a
 * fixed list of names found beside this assembly and in a per-user temp folder. It writes the
 * script next to a new temp file and starts it elevated and hidden. The path helpers derive every
 * folder from the local application data folder and the company name field. Nothing is deleted in
 * this process; Uninstall does not wait for the script.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.ComponentModel;
using System.Configuration.Install;
using System;
using System.Collections;

namespace InstallerCustomAction
{
    [RunInstaller(true)]
    public class CustomAction : Installer
    {
        /// <summary>
        /// Each name is tried as a file first, then as a folder, in both the install folder and the
        /// temp data folder; names matching neither are skipped.
        /// </summary>
        string[] deleteFilesOrDir = { "Caravan_Data", "Caravan.exe", "CaravanInHouse_Data", "CaravanInHouse.exe", "CLRPlugin.dll", "clv.dat", "latest.json" };

        readonly string companyName = "Sample Studio Ltd.";

        public override void Uninstall(IDictionary stateSaver)
        {
            // The base uninstall runs first; any later exception, including one from starting the
            // script, is shown in a message box rather than rethrown.
            base.Uninstall(stateSaver);

            try
            {
                string curPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); //當前路徑

                string tempFile = Path.GetTempFileName();
                // For example, "tmp1A.tmp" gives "tmp1A.tmp.bat".
                string batPath = string.Format("{0}.bat", tempFile);
                string cmdCommand = "";

                //刪除資料夾的指令
                if (Directory.Exists(GetAssetsDataPath())) cmdCommand += string.Format("@rmdir /s /q \"{0}\"\r\n", GetAssetsDataPath());
                // Each command ends with \r\n; if cmdCommand is still empty after all checks, no
                // script is written or started.
                if (Directory.Exists(GetLocalSaveDataPath())) cmdCommand += string.Format("@rmdir /s /q \"{0}\"\r\n", GetLocalSaveDataPath());

                //刪除程式路徑下的檔案或資料夾指令
                foreach (string name in deleteFilesOrDir)
                {
                    string path = string.Format("{0}\\{1}", curPath, name);
                    if (File.Exists(path)) cmdCommand += string.Format("@del \"{0}\"\r\n", path);
                    else if (Directory.Exists(path)) cmdCommand += string.Format("@rmdir /s /q \"{0}\"\r\n", path);
                }

                //刪除程式暫存路徑下的檔案或資料夾指令
                foreach (string name in deleteFilesOrDir)
                {
                    string path = string.Format("{0}\\{1}", GetTempDataPath(), name);
                    if (File.Exists(path)) cmdCommand += string.Format("@del \"{0}\"\r\n", path);
                    else if (Directory.Exists(path)) cmdCommand += string.Format("@rmdir /s /q \"{0}\"\r\n", path);
                }

                //如果有指令，則最後一行指令添加刪除當前剛創建的bat檔指令
                if (!string.IsNullOrEmpty(cmdCommand))
                {
                    // The script deletes itself last. GetTempFileName already created an empty
                    // file at tempFile, so that file is removed too, along with the .bat copy.
                    cmdCommand += string.Format("@del \"{0}\"\r\n", tempFile);
                    cmdCommand += string.Format("@del \"{0}\"\r\n", batPath);
                    File.WriteAllText(batPath, cmdCommand);
                    // The runas verb with shell execute asks for elevation; Start returns without
                    // waiting.
                    Process.Start(new ProcessStartInfo { UseShellExecute = true, Verb = "runas", FileName = batPath, WindowStyle = ProcessWindowStyle.Hidden });
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        string GetTempDataPath()
        {
            // Only listed names inside this folder are deleted, never the folder itself.
            return string.Format("{0}\\{1}\\CVLauncher\\1.0.0.0", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName);
        }

        string GetAssetsDataPath()
        {
            // Upper-cases the company name and turns dots into underscores, e.g. "Ab Co." becomes
            // "AB CO_".
            return string.Format("{0}\\Unity\\WebPlayer\\Cache\\{1}_CARAVAN\\", GetLocalLowFolderPath(), companyName.ToUpper().Replace(".", "_"));
        }

        string GetLocalSaveDataPath()
        {
            return string.Format("{0}\\{1}\\CARAVAN\\", GetLocalLowFolderPath(), companyName.ToUpper().Replace(".", "_"));
        }

        string GetLocalLowFolderPath()
        {
            // For example, "C:\Users\x\AppData\Local" becomes "C:\Users\x\AppData\LocalLow".
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low";
        }
    }
}
