/*
 * Holds the launcher's paths, URLs, client option name and UI messages as public static string
 * fields, each with a built-in default. UpdateInit walks every public static field by reflection
 * and replaces its value with the key of the same name from the [generic] section of
 * CVLauncher.ini, found in the application base folder. When the key is absent, the current value
 * is kept. Main calls UpdateInit before anything else reads these fields.
 */
using System;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;

namespace CVLauncher
{
    internal static class CustomString
    {
        /// <summary>
        /// クライアントが設置される絶対パス（末尾スラッシュつき）
        /// </summary>
        public static string ClientDirectory = string.Format("{0}/", System.Windows.Forms.Application.LocalUserAppDataPath);

        
        /// <summary>
        /// クライアントの実行ファイルパス
        /// </summary>
        public static string ClientExecute = string.Format("{0}Caravan.exe", ClientDirectory);

        /// <summary>
        /// クライアント起動時の起動オプション
        /// </summary>
        public static string ClientArgPref = "--link_login_token";

        /// <summary>
        /// ローカルのクライアントバージョンJSONファイルへのパス
        /// </summary>
        public static string ClientVerLocal = string.Format("{0}latest.json", ClientDirectory);

        /// <summary>
        /// CVのインストールフォルダ名。英名で入れること。
        /// </summary>
        public static string AppFolder = "CaravanStorys";

        /// <summary>
        /// アンインストール一覧名
        /// </summary>
        public static string UninstallName = "CaravanStorys";

        /// <summary>
        /// ゲームマスターズURL
        /// </summary>
        public static string MastersURL = "https://portal.game.example";

        /// <summary>
        /// Launcher更新情報 JSONファイルへのURL
        /// </summary>
        public static string LauncherVerURL = "https://cdn.game.example/gate/prd/windows/launcher_version.json";

        
        /// <summary>
        /// クライアント更新情報 JSONファイルへのURL
        /// </summary>
        public static string ClientVerURL = "https://cdn.game.example/gate/prd/windows/version.json";

        /// <summary>
        /// クライアント更新ファイルのURL
        /// </summary>
        public static string ClientURL = "https://cdn.game.example/app/windows/latest.zip";

        /// <summary>
        /// Launcher更新ファイルのURL
        /// </summary>
        public static string LuncherURL = "https://cdn.game.example/launcher/windows/CVLauncher.exe";



        //テキストの設定
        /// <summary>
        /// アプリケーション名
        /// </summary>
        public static string AppName = "Launcher";

        /// <summary>
        /// Copies the key's value, or lpDefault when the key is missing, into the buffer, truncated
        /// to nSize - 1 characters.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileString")]
        public static extern UInt32 GetPrivateProfileString(
            String lpAppName, String lpKeyName, String lpDefault
            , StringBuilder lpReturnedString, UInt32 nSize, String lpFileName);

        /// <summary>
        /// 通信エラー文
        /// </summary>
        public static string Msg_ConnectFaild = "連線失敗\n{0}";

        /// <summary>
        /// Launcher 下載中
        /// </summary>
        public static string Msg_LuncherDownloading = "Launcher下載中";

        /// <summary>
        /// Client 下載中
        /// </summary>
        public static string Msg_ClientDownliading = "用戶端下載中";

        /// <summary>
        /// インストール中
        /// </summary>
        public static string Msg_Installing = "安裝中";

        /// <summary>
        /// ダウンロード失敗
        /// </summary>
        public static string Msg_DownloadFileBroken = "檔案已損壞";

        /// <summary>
        /// インストールフォルダ選択
        /// </summary>
        public static string Msg_SelectInstallFolder = "請選擇要安裝的資料夾";

        /// <summary>
        /// アンインストール成功
        /// </summary>
        public static string Msg_UninstallSuccess = "CaravanStories 的解除安裝已完成";

        /// <summary>
        /// クライアント起動に失敗
        /// </summary>
        public static string Msg_LaunchClientFaild = "用戶端已完成更新。";

        public static void UpdateInit()
        {
            // Returns the public static fields only, not the extern method. All of them are
            // strings, which ReadIni requires for its default.
            var fields = typeof(CustomString).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            foreach (var field in fields)
            {
                ReadIni(field);
            }
        }

        public static void ReadIni(FieldInfo fi)
        {
            // Values longer than 255 characters are cut to fit this buffer.
            StringBuilder temp = new StringBuilder(256);
            // The key is the field name, for example "ClientURL". The current value is the
            // default, so a missing key writes the field back unchanged.
            GetPrivateProfileString("generic", fi.Name, fi.GetValue(null) as string, temp, (uint)temp.Capacity, $"{AppDomain.CurrentDomain.BaseDirectory}/CVLauncher.ini");
            fi.SetValue(null, temp.ToString());
        }

    }
}
