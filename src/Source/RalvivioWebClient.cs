/*
 * Holds the single WebClient the program downloads with. It lets a caller start a file download
 * into a folder that may not exist yet, and cancel that download later.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace BelmeNo.Source
{
    /// <summary>
    /// 程序共用的下载客户端
    /// </summary>
    public static class RalvivioWebClient
    {
        /// <summary>
        /// This one instance is shared across the program, and a WebClient runs one operation at a
        /// time, so its IsBusy shows whether a download is still running.
        /// </summary>
        public static WebClient Client { get; } = new WebClient();

        /// <summary>
        /// 下载文件，保存目录不存在时先创建
        /// </summary>
        public static Task DownloadFile(string uri, string path)
        {
            // Creates every missing parent folder and does nothing if the folder already exists,
            // so the download never fails for lack of a target directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return Client.DownloadFileTaskAsync(uri, path);
        }

        /// <summary>
        /// 取消正在进行的下载
        /// </summary>
        public static void Cancel()
        {
            // The task returned by DownloadFile then ends as cancelled instead of completing.
            Client.CancelAsync();
        }
    }
}
