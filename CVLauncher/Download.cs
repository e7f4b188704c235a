/*
 * Downloads one URL to a new temp file with WebClient and reports progress and the outcome through
 * a callback; it also fetches and parses version JSON. Start returns the temp path at once.
 * DownloadProgressChanged and DownloadFileCompleted then pass the same ProgressArg to the
 * callback, and the last call has isComp or isAbort set. Dispose cancels an unfinished download
 * and deletes its temp file.
 */
using System;

namespace CVLauncher
{
    public class Download : IDisposable
    {
        public class ProgressArg
        {
            /// <summary>
            /// Set on either an error or a cancellation.
            /// </summary>
            public bool isAbort;
            /// <summary>
            /// 完了判定
            /// </summary>
            public bool isComp;
            /// <summary>
            /// current and end are byte counts taken from WebClient; end is -1 when the server does
            /// not state the size.
            /// </summary>
            public long current;
            public long end;
        }

        public string downloadFile { get; private set; }

        System.Net.WebClient wc;
        
        /// <summary>
        /// ファイルのダウンロードを開始
        /// </summary>
        /// <param name="url"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public string Start(string url, Action<Download, ProgressArg> progress)
        {
            ProgressArg arg = new ProgressArg();
            // Starting again drops the previous client, but its temp file is left on disk.
            if (wc != null)
            {
                wc.Dispose();
            }
            wc = new System.Net.WebClient();
            wc.DownloadProgressChanged += (s, a) =>
            {
                arg.current = a.BytesReceived;
                arg.end = a.TotalBytesToReceive;
                progress(this, arg);
            };

            wc.DownloadFileCompleted += (s, a) =>
            {
                if (a.Error != null)
                {
                    //エラー発生時
                    arg.isAbort = true;
                }
                else if (a.Cancelled)
                {
                    //キャンセル時
                    arg.isAbort = true;
                }
                else
                {
                    //成功
                    arg.isComp = true;
                }

                // Clearing wc means a later Dispose neither cancels nor deletes the finished file,
                // which is why the completed download survives for FrmMain to install.
                wc?.Dispose();
                wc = null;

                // Forces the final report to show the full amount.
                arg.current = arg.end;
                progress(this, arg);
            };
            // GetTempFileName creates an empty file, which the download then overwrites.
            downloadFile = System.IO.Path.GetTempFileName();
            wc.DownloadFileAsync(new Uri(url), downloadFile);

            return downloadFile;
        }

        /// <summary>
        /// バージョン情報JSONの取得とパース
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static VersionInfo VersionCheck(string url)
        {
            string json = null;
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                try
                {
                    json = wc.DownloadString(url);
                }
                catch (Exception)
                {
                    // Any failure of the fetch gives null; CreateFromJson also gives null when
                    // parsing fails.
                    return null;
                }
            }

            var ver = VersionInfo.CreateFromJson(json);

            return ver;
        }

        /// <summary>
        /// 中止と一時ファイルの削除を行います
        /// </summary>
        public void Dispose()
        {
            // Acts only while a download is active; after completion wc is null, so the downloaded
            // file is kept.
            if (wc != null)
            {
                wc.CancelAsync();
                wc.Dispose();
                wc = null;

                if (downloadFile != null && System.IO.File.Exists(downloadFile))
                {
                    try
                    {
                        System.IO.File.Delete(downloadFile);
                        // If the deletion throws, the error is ignored and downloadFile keeps its
                        // path.
                        downloadFile = null;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
