using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using BelmeNo.Source;
using BelmeNo.Source.Helper;

namespace BelmeNo
{
    public class UpdateForm : Form
    {
        private IContainer components;
        private ProgressBar PROGRESS_UPDATE;
        private Label LABEL_UPDATE_TIP;
        private Label LABEL_PROGRESS;

        /// <summary>
        /// 资源更新地址
        /// </summary>
        public string UpdateUri { get; set; }

        /// <summary>
        /// The update starts only after the window is visible, and closing at any stage cancels the
        /// download and clears the staging files.
        /// </summary>
        public UpdateForm()
        {
            InitializeComponent();

            this.Shown += Form_Shown;
            this.FormClosing += Form_Close;
        }

        private void Form_Shown(object sender, EventArgs e)
        {
            this.UpdateResources();
        }

        /// <summary>
        /// 窗口关闭时触发
        /// </summary>
        private void Form_Close(object sender, FormClosingEventArgs e)
        {
            // Cancelling comes first so that a running download stops before its target files are
            // removed.
            RalvivioWebClient.Cancel();

            this.DeleteAllUpdateFiles();
        }

        /// <summary>
        /// 删除目录下所有文件
        /// </summary>
        private void DeleteAllUpdateFiles()
        {
            // The staging folder must already exist, because GetFiles throws for a missing
            // directory.
            string dir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"resource\update");
            DirectoryInfo updateInfo = new DirectoryInfo(dir);

            FileInfo[] files = updateInfo.GetFiles();
            foreach (FileInfo file in files)
            {
                file.Delete();
            }

            DirectoryInfo[] dirs = updateInfo.GetDirectories();
            foreach (DirectoryInfo d in dirs)
            {
                d.Delete(true);
            }
        }

        /// <summary>
        /// 更新资源
        /// </summary>
        private void UpdateResources()
        {
            this.UpdateUri = RalvivioConfig.UpdateResourceUri;
            // A null or empty configured address falls back to a default, which is written back to
            // the config so later reads see it.
            if (this.UpdateUri == null || this.UpdateUri.Length == 0)
            {
                RalvivioConfig.UpdateResourceUri = "https://update.resources.example/";
                this.UpdateUri = RalvivioConfig.UpdateResourceUri;
            }

            this.RunUpdate();
        }

        /// <summary>
        /// 运行更新程序 
        /// </summary>
        private async void RunUpdate()
        {
            try
            {
                LABEL_PROGRESS.Text = "";

                const string name = "resource_lastest.zip";
                // Plain concatenation adds no separator, so the base address must end with a
                // slash.
                string resourceUri = string.Format("{0}{1}", this.UpdateUri, name);
                string savePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"resource\update", name);

                this.LABEL_UPDATE_TIP.Text = "正在下载最新资源包...";
                this.PROGRESS_UPDATE.Value = 25;
                AsyncCompletedEventHandler completed = (s, e) =>
                {
                    this.LABEL_PROGRESS.Text = "";
                };
                // Builds the progress text as received size, a slash, total size, then the
                // percentage.
                DownloadProgressChangedEventHandler progress = (s, e) =>
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("{0}/", e.BytesReceived.SizeSuffix(1));
                    sb.AppendFormat("{0} ", e.TotalBytesToReceive.SizeSuffix(1));
                    sb.AppendFormat("{0}% ", e.ProgressPercentage);
                    this.LABEL_PROGRESS.Text = sb.ToString();
                };
                // Removing these handlers in finally keeps them from piling up on the shared
                // client across runs.
                RalvivioWebClient.Client.DownloadProgressChanged += progress;
                RalvivioWebClient.Client.DownloadFileCompleted += completed;
                try
                {
                    await RalvivioWebClient.DownloadFile(resourceUri, savePath);
                }
                catch (Exception exp)
                {
                    // A download failure fills the bar, reports the message and returns before
                    // extraction.
                    this.PROGRESS_UPDATE.Value = 100;
                    this.LABEL_UPDATE_TIP.Text = string.Format("下载错误：{0}", exp.Message);
                    return;
                }
                finally
                {
                    RalvivioWebClient.Client.DownloadProgressChanged -= progress;
                    RalvivioWebClient.Client.DownloadFileCompleted -= completed;
                }

                this.PROGRESS_UPDATE.Value = 50;
                this.LABEL_UPDATE_TIP.Text = "正在解压资源包...";
                string unzipPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"resource\update");
                // This overload throws if an extracted file already exists in the staging folder,
                // and the outer catch then reports it.
                ZipFile.ExtractToDirectory(savePath, unzipPath);
                //删除文件
                File.Delete(savePath);

                this.PROGRESS_UPDATE.Value = 75;
                this.LABEL_UPDATE_TIP.Text = "正在替换资源包...";

                //替换
                string[] files = Directory.GetFiles(unzipPath);
                // Only top-level files are copied, overwriting existing ones. Extracted subfolders
                // are not copied and are removed in the cleanup that follows.
                foreach (string f in files)
                {
                    string copyPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"resource", Path.GetFileName(f));
                    File.Copy(f, copyPath, true);
                }

                //删除文件 

                this.DeleteAllUpdateFiles();

                this.PROGRESS_UPDATE.Value = 100;
                this.LABEL_UPDATE_TIP.Text = "更新完成";
            }
            catch (Exception exp)
            {
                // Because the method is async void, errors from extraction or copying must be
                // caught here or they would escape the caller.
                this.LABEL_UPDATE_TIP.Text = string.Format("更新错误：{0}", exp.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdateForm));
            this.PROGRESS_UPDATE = new ProgressBar();
            this.LABEL_UPDATE_TIP = new Label();
            this.LABEL_PROGRESS = new Label();
            this.SuspendLayout();
            // 
            // PROGRESS_UPDATE
            // 
            this.PROGRESS_UPDATE.Location = new Point(29, 12);
            this.PROGRESS_UPDATE.Name = "PROGRESS_UPDATE";
            this.PROGRESS_UPDATE.Size = new Size(302, 23);
            this.PROGRESS_UPDATE.TabIndex = 0;
            // 
            // LABEL_UPDATE_TIP
            // 
            this.LABEL_UPDATE_TIP.AutoSize = true;
            this.LABEL_UPDATE_TIP.ForeColor = Color.DimGray;
            this.LABEL_UPDATE_TIP.Location = new Point(29, 44);
            this.LABEL_UPDATE_TIP.Name = "LABEL_UPDATE_TIP";
            this.LABEL_UPDATE_TIP.Size = new Size(0, 15);
            this.LABEL_UPDATE_TIP.TabIndex = 1;
            this.LABEL_UPDATE_TIP.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // LABEL_PROGRESS
            // 
            this.LABEL_PROGRESS.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.LABEL_PROGRESS.AutoSize = true;
            this.LABEL_PROGRESS.Font = new Font("宋体", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(134)));
            this.LABEL_PROGRESS.ForeColor = Color.FromArgb(0, 0, 192);
            this.LABEL_PROGRESS.Location = new Point(158, 15);
            this.LABEL_PROGRESS.Name = "LABEL_PROGRESS";
            this.LABEL_PROGRESS.Size = new Size(34, 15);
            this.LABEL_PROGRESS.TabIndex = 2;
            this.LABEL_PROGRESS.Text = "0/0";
            this.LABEL_PROGRESS.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // UpdateForm
            // 
            this.AutoScaleDimensions = new SizeF(8F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(361, 70);
            this.Controls.Add(this.LABEL_PROGRESS);
            this.Controls.Add(this.LABEL_UPDATE_TIP);
            this.Controls.Add(this.PROGRESS_UPDATE);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "更新资源";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
