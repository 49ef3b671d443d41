/*
 * End-to-end tests for UpdateForm, plus checks of SizeSuffix. Each form test first resets the
 * resource folder. It then uses Serve to start a local HttpListener that answers
 * resource_lastest.zip, and Serve also points RalvivioConfig.UpdateResourceUri at that listener.
 * Next the test opens the form with ShowUntil, which pumps messages until a condition holds, and
 * finally checks the tip label, the progress controls and the files on disk. The tests run one at
 * a time because they share the static client, the config value and the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelmeNo.Source;
using BelmeNo.Source.Helper;
using Xunit;

// the form's tests share the static WebClient and the resource folder
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeNo.Tests
{
    public class UpdateFormTests
    {
        /// <summary>
        /// The resource folder sits beside the assembly that holds UpdateForm. Update is its
        /// "update" subfolder, which the tests expect to be empty after an update or a close.
        /// </summary>
        private static readonly string Resource = Path.Combine(Path.GetDirectoryName(typeof(UpdateForm).Assembly.Location), "resource");
        private static readonly string Update = Path.Combine(Resource, "update");

        [Fact]
        public void UpdateReplacesTheResourceFiles()
        {
            Reset();
            File.WriteAllText(Path.Combine(Resource, "a.txt"), "old a");
            // The archive is disposed before zip.ToArray is called, so the zip is complete when it
            // is sent.
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string name in new[] { "a.txt", "b.txt" })
                {
                    // Disposing the writer flushes the entry, and each entry holds "new " plus its
                    // name, e.g. "new a.txt".
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write("new " + name);
                    }
                }
            }

            using (Serve(response => Send(response, zip.ToArray())))
            using (UpdateForm form = ShowUntil(Settled))
            {
                Assert.Equal("更新完成", Tip(form));
                Assert.Equal(100, ((ProgressBar)form.Controls["PROGRESS_UPDATE"]).Value);
                // a.txt already existed, so it must be overwritten, while b.txt is new.
                Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(Resource, "a.txt")));
                Assert.Equal("new b.txt", File.ReadAllText(Path.Combine(Resource, "b.txt")));
                Assert.Empty(Directory.GetFileSystemEntries(Update));
                form.Close();
            }
        }

        [Fact]
        public void FailuresAreReportedAndLeaveTheResources()
        {
            Reset();
            File.WriteAllText(Path.Combine(Resource, "a.txt"), "old a");

            // The first run gets a 404 and must report a download error. The second run gets a
            // body that is not a zip and must report an update error.
            using (Serve(response => response.StatusCode = 404))
            using (UpdateForm form = ShowUntil(Settled))
            {
                Assert.StartsWith("下载错误：", Tip(form));
                Assert.Equal(100, ((ProgressBar)form.Controls["PROGRESS_UPDATE"]).Value);
                form.Close();
            }
            using (Serve(response => Send(response, Encoding.UTF8.GetBytes("no zip"))))
            using (UpdateForm form = ShowUntil(Settled))
            {
                Assert.StartsWith("更新错误：", Tip(form));
                form.Close();
            }
            // GetFiles is not recursive, so this checks that neither failed run left any file at
            // the top level of the resource folder.
            Assert.Equal(new[] { Path.Combine(Resource, "a.txt") }, Directory.GetFiles(Resource));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(Resource, "a.txt")));
        }

        [Fact]
        public void ClosingCancelsTheDownloadAndEmptiesTheUpdateFolder()
        {
            Reset();
            // A stray folder and file are placed in the update folder beforehand, so the test also
            // shows that closing removes content the download did not create.
            Directory.CreateDirectory(Path.Combine(Update, "stray"));
            File.WriteAllText(Path.Combine(Update, "stray.txt"), "stray");

            // sends the first KB of 1 MB, then holds the download open
            using (Serve(response =>
            {
                // The declared length of 1048576 bytes against the 1024 bytes actually sent gives
                // the expected label "1.0 KB/1.0 MB 0% ".
                response.ContentLength64 = 1024 * 1024;
                response.OutputStream.Write(new byte[1024], 0, 1024);
                response.OutputStream.Flush();
                // Keeps the response open so the download is still running when the form is
                // closed.
                Thread.Sleep(10000);
            }))
            using (UpdateForm form = ShowUntil(f => f.Controls["LABEL_PROGRESS"].Text.Length > 0))
            {
                Assert.Equal("1.0 KB/1.0 MB 0% ", form.Controls["LABEL_PROGRESS"].Text);
                form.Close();
                // This is checked right after Close with no message pumping, so the update folder
                // must already be empty by the time Close returns.
                Assert.Empty(Directory.GetFileSystemEntries(Update));
                // Cancellation finishes asynchronously, so messages are pumped for up to 5 s until
                // the shared client is no longer busy.
                for (DateTime end = DateTime.Now.AddSeconds(5); RalvivioWebClient.Client.IsBusy && DateTime.Now < end; Thread.Sleep(10))
                {
                    Application.DoEvents();
                }
                Assert.False(RalvivioWebClient.Client.IsBusy);
            }
        }

        [Fact]
        public void SizeSuffixStepsUpAtAThousand()
        {
            Assert.Equal("500.0 bytes", 500L.SizeSuffix(1));
            Assert.Equal("1.0 KB", 1023L.SizeSuffix(1));
            Assert.Equal("1.5 KB", 1536L.SizeSuffix(1));
            Assert.Equal("1.0 MB", (1024L * 1024).SizeSuffix(1));
            // 2L << 30 is 2^31 bytes, which is exactly 2 GB.
            Assert.Equal("2.00 GB", (2L << 30).SizeSuffix(2));
            // 2L << 50 is 2^51 bytes, or 2048 TB. TB is the last suffix, so the value is not
            // divided further even though it is over 1000.
            Assert.Equal("2048.0 TB", (2L << 50).SizeSuffix(1));
        }

        /// <summary>
        /// Deletes the resource folder recursively and creates it again empty, so no files carry
        /// over from an earlier test.
        /// </summary>
        private static void Reset()
        {
            if (Directory.Exists(Resource))
            {
                Directory.Delete(Resource, true);
            }
            Directory.CreateDirectory(Resource);
        }

        /// <summary>
        /// Content-Length is set before the body is written. The Serve loop closes the response
        /// afterwards.
        /// </summary>
        private static void Send(HttpListenerResponse response, byte[] body)
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        // answers resource_lastest.zip on a free local port, and points the update address there
        private static HttpListener Serve(Action<HttpListenerResponse> answer)
        {
            // Port 0 makes the system pick a free port. The TcpListener is stopped straight away
            // so HttpListener can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string uri = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(uri);
            listener.Start();
            // Answers requests one after another on a background thread, and any path other than
            // /resource_lastest.zip gets a 404. When the using block closes the listener,
            // GetContext throws, which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        if (context.Request.Url.AbsolutePath == "/resource_lastest.zip")
                        {
                            answer(context.Response);
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // the listener is closed
                }
            }) { IsBackground = true }.Start();
            // The tests create the form only after this assignment, so each form sees the current
            // listener's address.
            RalvivioConfig.UpdateResourceUri = uri;
            return listener;
        }

        /// <summary>
        /// Shows the form without blocking and pumps messages every 10 ms until done returns true
        /// or 30 s pass. The form is returned either way, so a timeout shows up as a failed
        /// assertion.
        /// </summary>
        private static UpdateForm ShowUntil(Func<UpdateForm, bool> done)
        {
            UpdateForm form = new UpdateForm();
            form.Show();
            for (DateTime end = DateTime.Now.AddSeconds(30); !done(form) && DateTime.Now < end; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
            return form;
        }

        private static string Tip(UpdateForm form)
        {
            return form.Controls["LABEL_UPDATE_TIP"].Text;
        }

        /// <summary>
        /// Any non-empty tip that does not start with "正在" counts as a final result, whether
        /// success or error.
        /// </summary>
        private static bool Settled(UpdateForm form)
        {
            return Tip(form).Length > 0 && !Tip(form).StartsWith("正在");
        }
    }
}
