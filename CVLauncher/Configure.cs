/*
 * Registers a custom URL protocol under HKEY_CLASSES_ROOT and an uninstall entry under
 * HKEY_LOCAL_MACHINE, and copies the running executable into the client install folder.
 * Constructing Configure publishes it through the static Instance and sets the scheme name in
 * Nodes, which every registry path here is built from. ReadRegist then fills RegistLaunchPath and
 * ClientInstallFolder from the registered open command. Regist and Unregist read that state lazily
 * when it is still unknown. When work is needed and the process is not an administrator, they
 * relaunch the executable elevated with -reg or -unreg instead of touching the registry, and the
 * private Regist(bool) writes or deletes the keys.
 */
namespace CVLauncher
{
    public class Configure
    {
        /// <summary>
        /// 登録項目
        /// </summary>
        public enum ERegistStat
        {
            /// <summary>
            /// Means ReadRegist has not run yet; Regist and Unregist call it only while the state
            /// is still this value.
            /// </summary>
            None,       //初期状態
            Unregist,   //登録なし
            Registed,   //登録済
        }

        /// <summary>
        /// 登録操作の結果
        /// </summary>
        public enum EResult
        {
            /// <summary>
            /// [登録処理] 権限がなく昇格を試みました
            /// </summary>
            Runas,

            /// <summary>
            /// [登録処理] ユーザーが昇格に失敗しキャンセルしました
            /// </summary>
            RunasCanceled,

            /// <summary>
            /// [登録処理] すでに登録済みでした
            /// </summary>
            Registed,

            /// <summary>
            /// [登録解除] 登録解除を実行しました
            /// </summary>
            Unregisted
        }


        /// <summary>
        /// 現在有効なインスタンス
        /// </summary>
        public static Configure Instance { get; private set; }

        /// <summary>
        /// スキーマノード
        /// </summary>
        public SchemaNode Nodes { get; private set; }

        /// <summary>
        /// プロトコルの起動対象実行ファイル
        /// </summary>
        public string RegistLaunchPath { get; private set; }

        /// <summary>
        /// Set only by ReadRegist, so it stays None until that method has run once.
        /// </summary>
        ERegistStat regStat;

        /// <summary>
        /// 登録項目
        /// </summary>
        public ERegistStat RegistStat { get { return regStat; } }

        /// <summary>
        /// ゲームクライアントが設置されたフォルダ
        /// </summary>
        public string ClientInstallFolder { get; set; }

        /// <summary>
        /// The most recently constructed object becomes Instance. Load must run before ReadRegist
        /// or ParseCommandLine, because both read Nodes.Name.
        /// </summary>
        public Configure()
        {
            Instance = this;
            Load();
        }

        /// <summary>
        /// Clears the static Instance when the garbage collector finalizes this object.
        /// </summary>
        ~Configure()
        {
            Instance = null;
        }

        /// <summary>
        /// 登録を行う
        /// </summary>
        /// <returns></returns>
        public EResult Regist()
        {
            // Reads the registry lazily so the branch below sees a real Registed or Unregist
            // state.
            if (regStat == ERegistStat.None)
            {
                ReadRegist();
            }

            // When already registered, no registry work happens and the result is Registed.
            if (regStat != ERegistStat.Registed)
            {
                if (!IsAdministrator())
                {
                    // Runasadmin returns false only when starting the elevated copy throws
                    // Win32Exception, as when the elevation prompt is refused. In every other case
                    // the elevated copy does the work and this process reports Runas.
                    if (!Runasadmin("-reg"))
                    {
                        return EResult.RunasCanceled;
                    }

                    return EResult.Runas;
                }
                // Writes the keys directly; regStat is not updated here.
                Regist(false);
            }

            return EResult.Registed;
        }

        /// <summary>
        /// 登録解除を行う
        /// </summary>
        /// <returns></returns>
        public EResult Unregist()
        {
            if (regStat == ERegistStat.None)
            {
                ReadRegist();
            }

            // Removal happens only when registered; otherwise the method just returns Unregisted.
            if (regStat == ERegistStat.Registed)
            {
                if (!IsAdministrator())
                {
                    if (!Runasadmin("-unreg"))
                    {
                        return EResult.RunasCanceled;
                    }

                    return EResult.Runas;
                }
                // Regist(true) may return without deleting anything when the running executable is
                // not the copy inside ClientInstallFolder.
                Regist(true);
            }

            return EResult.Unregisted;
        }

        /// <summary>
        /// Main passes this to an elevated relaunch so the new process waits for this one to exit
        /// before taking the mutex; for example, process id 4120 gives "-pid 4120".
        /// </summary>
        public static string GetProcessArg()
        {
            using (var proc = System.Diagnostics.Process.GetCurrentProcess())
            {
                return string.Format("-pid {0}", proc.Id);
            }
        }

        /// <summary>
        /// インストールする
        /// </summary>
        public void InstallLauncher()
        {
            string filepath = System.Windows.Forms.Application.ExecutablePath;
            string filename = System.IO.Path.GetFileName(filepath);

            string tofilepath = string.Format("{0}/{1}", ClientInstallFolder, filename);

            // Overwrites any existing file of the same name; ClientInstallFolder must already be
            // set, as the INSTALL mode of FrmMain does.
            System.IO.File.Copy(filepath, tofilepath, true);

            // Writes the protocol and uninstall keys so they point at the copy just made in
            // ClientInstallFolder.
            Regist(false);
        }

        /// <summary>
        /// 管理者権限で再起動するためのコマンド
        /// </summary>
        /// <param name="args"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool Runasadmin(string args, string target = null)
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            // The runas verb is honoured only through the shell, so UseShellExecute must be true.
            psi.UseShellExecute = true;
            psi.FileName = target?? System.Windows.Forms.Application.ExecutablePath;
            psi.Verb = "runas";
            // Program.Params starts every argument with a space, so "-pid 4120" followed by an
            // original argument "x:y" becomes "-pid 4120 x:y".
            psi.Arguments = args+ Program.Params();

            try
            {
                System.Diagnostics.Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Only Win32Exception is turned into false; any other exception from Process.Start
                // propagates to the caller.
                return false;
            }
            return true;
        }

        public static bool IsAdministrator()
        {
            var wi = System.Security.Principal.WindowsIdentity.GetCurrent();
            var wp = new System.Security.Principal.WindowsPrincipal(wi);
            // Under UAC, a non-elevated token of an administrator account is filtered, so this
            // returns false until the process runs elevated.
            return wp.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        void Load()
        {
            // The scheme name is fixed here; no file is read.
            Nodes = new SchemaNode() { Name = "caravanstoriestw" };
        }

        void Save()
        {
            var node = new SchemaNode() { Name = "caravanstories" };

            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SchemaNode));
            using (var writer = new System.IO.StreamWriter(Program.SCM_FILE, false, new System.Text.UTF8Encoding(false)))
            {
                serializer.Serialize(writer, node);
            }
        }

        public bool ReadRegist()
        {
            // Opened read-only; the default value of HKCR\<scheme>\shell\open\command holds the
            // command that Regist wrote.
            var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(string.Format("{0}\\shell\\open\\command", Nodes.Name), false);
            if (key == null)
            {
                regStat = ERegistStat.Unregist;
                return false;
            }
            string path = key.GetValue(null, null) as string;
            key.Close();

            if (path == null)
            {
                regStat = ERegistStat.Unregist;
                return false;
            }
            // Trace: the stored value "\"C:\A/L.exe\" \"%1\"" loses its quotes to give "C:\A/L.exe
            // %1". Cutting at the last space leaves "C:\A/L.exe", and GetFullPath then turns it
            // into "C:\A\L.exe". If there is no space, the whole string is kept.
            path = path.Replace("\"", "");
            int idx = path.LastIndexOf(" ");
            if (idx > 0)
            {
                path = path.Substring(0, idx);
            }
            RegistLaunchPath = System.IO.Path.GetFullPath(path);
            // Ends with a backslash; Regist(true) relies on this when it appends the executable's
            // file name directly.
            ClientInstallFolder = System.IO.Path.GetDirectoryName(RegistLaunchPath)+"\\";
            regStat = ERegistStat.Registed;
            return true;
        }

        void DelFolder()
        {
            string batpath = string.Format("{0}/uninstall.bat", ClientInstallFolder);
            // The batch waits 2 seconds before removing the whole folder, including itself, so
            // this process has time to exit and release the executable inside it.
            string bats = string.Format("@timeout /t 2\r\n@rmdir /s /q \"{0}\"", ClientInstallFolder);
            System.IO.File.WriteAllText(batpath, bats);

            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            psi.FileName = batpath;
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

            System.Diagnostics.Process.Start(psi);
        }

        void Regist(bool isRemove)
        {
            if (isRemove)
            {
                // Proceeds only when the running executable is the copy inside
                // ClientInstallFolder. The uninstall string starts that copy with -unreg; any
                // other copy returns here and leaves the keys in place.
                if(System.IO.Path.GetFullPath(ClientInstallFolder+System.IO.Path.GetFileName(System.Windows.Forms.Application.ExecutablePath))
                    != System.IO.Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath))
                {
                    
                    return;
                }

                // DeleteSubKeyTree throws ArgumentException when the key does not exist. The
                // protocol key goes first, then the uninstall entry.
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(Nodes.Name);
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + Nodes.Name);

                
                // The folder is removed only after both keys are gone.
                DelFolder();
                return;
            }
            //\HKEY_CLASSES_ROOT\<schema name>
            var key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(Nodes.Name);
            // The "URL:... Protocol" default value and the empty "URL Protocol" value mark this
            // key as a URL scheme, so the shell sends links of the form "<scheme>:..." to the
            // command below.
            key.SetValue(null, string.Format("URL:{0} Protocol", Nodes.Name));
            key.SetValue("URL Protocol", "");

            key.CreateSubKey("DefaultIcon").Close();

            var subkey_shell = key.CreateSubKey("shell");
            var subkey_open = subkey_shell.CreateSubKey("open");
            var subkey_command = subkey_open.CreateSubKey("command");
            // The shell replaces %1 with the whole link, which ParseCommandLine later strips of
            // its "<scheme>:" prefix to get the login token.
            string loginArg = string.Format("\"{0}/{1}\" \"%1\"", ClientInstallFolder, System.IO.Path.GetFileName(System.Windows.Forms.Application.ExecutablePath));
            subkey_command.SetValue(null, loginArg);
            subkey_command.Close();
            subkey_open.Close();
            subkey_shell.Close();
            key.Close();

            //\HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
            var unreg = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Nodes.Name);
            // Windows runs this command from the uninstall list, and Main routes the -unreg
            // argument to Unregist.
            string unregArg = string.Format("{0}/{1} -unreg", ClientInstallFolder, System.IO.Path.GetFileName(System.Windows.Forms.Application.ExecutablePath));
            unreg.SetValue("DisplayName", CustomString.UninstallName);
            unreg.SetValue("UninstallString", unregArg);
            unreg.Close();
        }
    }

    [System.Serializable]
    public class SchemaNode
    {
        /// <summary>
        /// スキーマ名
        /// </summary>
        public string Name;

    }
}
