/*
 * Entry point that chooses between uninstalling, first-time install, launcher self-update, client
 * update and client launch, based on the command line and registry state. Main exits if the client
 * is already running, loads ini overrides, reads the registered protocol, parses the arguments,
 * waits for an earlier process named by -pid, and takes a named mutex so that one launcher runs at
 * a time. Steps that need administrator rights relaunch the executable elevated with -pid and the
 * original arguments, then return. With a login token from a protocol link, Main updates as needed
 * and starts the client, lowering privileges through a plugin DLL when elevated.
 */
using System;

namespace CVLauncher
{
    internal static class Program
    {
        public const string SCM_FILE = "scm";

        private enum ERunType
        {
            /// <summary>
            /// 通常実行
            /// </summary>
            Normal,

            /// <summary>
            /// プロトコル登録を実行する
            /// </summary>
            RegistReg,

            /// <summary>
            /// プロトコル登録解除を実行する
            /// </summary>
            RegistRemove,

            /// <summary>
            /// アップデートを実行
            /// </summary>
            SelfUpdate,
        }

        private class CommandParam
        {
            /// <summary>
            /// 再起動
            /// </summary>
            public bool isReboot;

            /// <summary>
            /// 再起動情報（前回の稼働実行プロセスのID）
            /// </summary>
            public int pid;

            /// <summary>
            /// プロトコル登録
            /// </summary>
            public bool isRegist;

            /// <summary>
            /// プロトコル登録解除
            /// </summary>
            public bool isUnregist;

            /// <summary>
            /// 自分をアップデートする
            /// </summary>
            public bool isUpdate;

            /// <summary>
            /// ログイントークン
            /// </summary>
            public string loginToken;

            
            public bool isLoginToken { get { return loginToken != null; } }
        }

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The process name is the client's file name without its extension.
            if (System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(CustomString.ClientExecute)).Length > 0)
            {
                return;
            }

            // Makes relative paths, such as CLRPlugin.dll, resolve against the executable's folder
            // even when the shell starts the launcher from elsewhere.
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);


            // Must run before anything reads CustomString fields, including the Configure below.
            CustomString.UpdateInit();

            var conf = new Configure();

            // Leaves RegistLaunchPath empty when the protocol is not registered, which selects the
            // first-time install branch below.
            conf.ReadRegist();

            var param = ParseCommandLine(Environment.GetCommandLineArgs());
            // Null means an unrecognised non-option argument or a -pid without a number.
            if (param == null)
            {
                return;
            }

            //再起動の場合待つ
            if(param.isReboot)
            {
                try
                {
                    //開いたままのハンドルが終了したプロセスを残す環境（Mono）があるため毎回閉じる
                    System.Diagnostics.Process proc;
                    // GetProcessById throws ArgumentException once the process has exited, and the
                    // catch below ends the wait. Until then the loop checks again every 100 ms.
                    while((proc = System.Diagnostics.Process.GetProcessById(param.pid))!=null)
                    {
                        proc.Dispose();
                        System.Threading.Thread.Sleep(100);
                    }
                }
                catch(Exception)
                {
                    
                }
            }
            bool isCreate;
            var mutex = new System.Threading.Mutex(true, "P5)wF.C&@", out isCreate);
            // isCreate is false when another process already holds the name.
            if(!isCreate)
            {
                //他が動作中
                return;
            }
            //登録解除
            if (param.isUnregist)
            {
                // The returned EResult is not used.
                conf.Unregist();
            }
            else if (!param.isLoginToken)
            {
                //インストール状態だった。
                if (!string.IsNullOrEmpty(conf.RegistLaunchPath))
                {
                    // Already installed and started without a token: the portal opens in the
                    // default browser.
                    System.Diagnostics.Process.Start(CustomString.MastersURL);
                }
                else
                {
                    if (!Configure.IsAdministrator())
                    {
                        // The elevated copy receives "-pid <this id>" and the original arguments,
                        // and waits for this process to exit before taking the mutex.
                        Configure.Runasadmin(Configure.GetProcessArg());
                        return;
                    }

                    //新規インストール
                    using (var frm = new FrmMain(FrmMain.EMODE.INSTALL))
                    {
                        System.Windows.Forms.Application.Run(frm);
                        
                        // A cancelled folder dialog ends the program with nothing installed.
                        if (frm.DialogResult != System.Windows.Forms.DialogResult.OK)
                        {
                            return;
                        }
                    }
                    conf.InstallLauncher();
                    
                    
                    System.Diagnostics.Process.Start(CustomString.MastersURL);
                }

            }
            else
            {
                //Launcher Self Check
                {
                    var launchVer = Download.VersionCheck(CustomString.LauncherVerURL);
                    if (launchVer == null)
                    {
                        // The argument 1 marks a failed launcher version check; 2 marks the client
                        // check below.
                        System.Windows.Forms.MessageBox.Show(string.Format(CustomString.Msg_ConnectFaild, 1), CustomString.AppName);
                        return;
                    }
                    // A negative result means the server's launcher version is newer than the
                    // compiled-in one.
                    if (VersionInfo.CreateLocalLauncher().CompareTo(launchVer) < 0)
                    {
                        if (!Configure.IsAdministrator())
                        {
                            Configure.Runasadmin(Configure.GetProcessArg());
                            return;
                        }
                        // This process ends here; the batch file written by LauncherUpdate
                        // restarts the new launcher with the same arguments.
                        System.Windows.Forms.Application.Run(new FrmMain(FrmMain.EMODE.LAUNCHUPDATE));
                        return;
                    }
                }

                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);


                //Client Self Check
                {
                    var local = VersionInfo.CreateFromLocalJson(CustomString.ClientVerLocal);
                    if(local == null)
                    {
                        // A default VersionInfo is 0.0.0, so any positive server version triggers
                        // a client download.
                        local = new VersionInfo();
                    }

                    var server = Download.VersionCheck(CustomString.ClientVerURL);
                    if (server == null)
                    {
                        System.Windows.Forms.MessageBox.Show(string.Format(CustomString.Msg_ConnectFaild,2), CustomString.AppName);
                        return;
                    }

                    if (local.CompareTo(server) < 0)
                    {
                        if (!Configure.IsAdministrator())
                        {
                            Configure.Runasadmin(Configure.GetProcessArg());
                            return;
                        }
                        using (var frm = new FrmMain(FrmMain.EMODE.GAMEUPDATE))
                        {
                            System.Windows.Forms.Application.Run(frm);
                        }
                    }

                    if (param.isLoginToken)
                    {
                        // Released before the client starts, so another launcher can take the
                        // mutex while the client runs.
                        mutex.ReleaseMutex();
                        mutex.Close();

                        if (!LaunchClient(param.loginToken))
                        {
                            System.Windows.Forms.MessageBox.Show(CustomString.Msg_LaunchClientFaild, CustomString.AppName);
                            System.Diagnostics.Process.Start(CustomString.MastersURL);
                        }
                    }
                    else
                    {
                        System.Diagnostics.Process.Start(CustomString.MastersURL);
                    }
                }

                return;
            }
        }

        static bool LaunchClient(string loginToken)
        {
            string path = CustomString.ClientExecute;

            //トークンは一つの引数として渡すため、Windows のコマンドライン規則で引用する
            string token = System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(loginToken, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1");
            string clientArg = string.Format("{0} \"{1}\"", CustomString.ClientArgPref, token);

            if (Configure.IsAdministrator())
            {
                // When elevated, the plugin starts the client as the desktop user instead of
                // passing administrator rights to it; the whole command line goes in as one
                // string.
                return CreateLowProcess(string.Format("{0} {1}", path, clientArg));
            }
            else
            {
                try
                {
                    System.Diagnostics.Process.Start(path, clientArg);
                    return true;
                }
                catch
                {
                    // Any failure, such as a missing executable, returns false, and Main then
                    // shows the message and opens the portal.
                    return false;
                }
            }
        }

        static CommandParam ParseCommandLine(string[] args)
        {
            CommandParam param = new CommandParam();
            // args[0] is the executable path, so parsing starts at 1.
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];

                

                if (arg.Length <= 1 || arg[0] != '-')
                {
                    //ログイントークン
                    var node = Configure.Instance.Nodes;

                    // Case-insensitive prefix match. For example, "<scheme>:abc%20def" gives the
                    // token "abc def", and the break ignores any arguments after it.
                    if (arg.ToLower().IndexOf(node.Name.ToLower() + ":") == 0)
                    {
                        param.loginToken = System.Uri.UnescapeDataString(arg.Substring(node.Name.Length + 1));
                        break;
                    }

                    // Any other non-option argument makes the whole command line invalid.
                    return null;
                }


                bool isValue = false;

                long value = 0;

                if (args.Length > i + 1)
                {
                    // Looks one argument ahead; only -pid uses that value and skips it.
                    isValue = long.TryParse(args[i + 1], out value);
                }

                switch (arg.Substring(1).ToLower())
                {
                    case "pid":
                        if (!isValue)
                        {
                            return null;
                        }
                        // Values outside the int range are truncated by this cast.
                        param.pid = (int)value;
                        param.isReboot = true;
                        i++;
                        break;
                    case "update":
                        param.isUpdate = true;
                        break;
                    case "reg":
                        param.isRegist = true;
                        param.isUnregist = false;
                        break;
                    case "unreg":
                        param.isUnregist = true;
                        // Options not listed here are ignored.
                        break;
                }
            }

            return param;
        }

        public static string Params()
        {
            string[] args = Environment.GetCommandLineArgs();
            string r = "";
            for (int i = 1; i < args.Length; i++)
            {
                // Each argument gets a leading space and no quoting; for example, the arguments
                // exe, -pid and 5 give " -pid 5", and no arguments give "".
                r = r + " " + args[i];
            }

            return r;
        }

        /// <summary>
        /// 低い権限で起動を行う。
        /// </summary>
        /// <param name="path">低い権限で起動するプロセスのパスを指定します。</param>
        /// <returns>成功した場合は true を返し、失敗した場合は false を返します。</returns>
        public static bool CreateLowProcess(string path)
        {
            try
            {
                // The plugin is written out once from the embedded resource into the current
                // folder, which Main has set to the executable's folder.
                if (!System.IO.File.Exists("CLRPlugin.dll"))
                {
                    var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CVLauncher.CLRPlugin.dll");
                    if (stream != null)
                    {
                        using (stream)
                        {
                            byte[] bytes = new byte[stream.Length];
                            stream.Read(bytes, 0, bytes.Length);
                            System.IO.FileStream fs = new System.IO.FileStream("CLRPlugin.dll", System.IO.FileMode.Create);
                            fs.Write(bytes, 0, bytes.Length);
                            fs.Close();
                        }
                    }
                }

                // Finds the static method RunAsDesktopUser on CLRPlugin.Plugin by reflection; it
                // must take one string and return bool.
                System.Reflection.MethodInfo method = System.Reflection.Assembly.LoadFrom("CLRPlugin.dll").GetModule("CLRPlugin.dll").GetType("CLRPlugin.Plugin").GetMethod("RunAsDesktopUser");

                object[] args = { path };

                return (bool)method.Invoke(null, args);
            }
            catch
            {
                // Any failure while extracting, loading or invoking the plugin is reported as
                // false.
                return false;
            }
        }
    }
}
