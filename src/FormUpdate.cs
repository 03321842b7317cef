/*
 * Shows a small progress window that brings the installed program up to the server's published
 * state on a background thread. The caller sets DocLocal and DocServer before the form loads. The
 * Load handler then starts RunUpdate, which takes one of two paths: it downloads a newer MSI
 * installer when the server's MSI version is higher, or else it downloads each listed file whose
 * server date is newer than the local entry. Every download goes through DownFile, which streams
 * the HTTP response to disk and passes progress to the UI thread with Invoke. After a successful
 * pass, the server manifest is saved over the local update.xml so the next run compares against
 * it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Xml;
using System.Diagnostics;
using System.Threading;
namespace AppStart
{
    public class FormUpdate : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ProgressBar pBar;

        private System.Windows.Forms.Label labTitle;

        private System.Windows.Forms.Button btnCancel;

        private System.Windows.Forms.LinkLabel linkLabel1;

        /// <summary>
        /// Worker that runs RunUpdate. It is marked as a background thread, so it does not keep the
        /// process alive once the UI thread ends.
        /// </summary>
        private Thread updateThread;

        private System.ComponentModel.IContainer components = null;

        private int softcode = 1000001;

        private string softkey = "YOUR_SOFT_KEY";

        public FormUpdate()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Local manifest, parsed from update.xml or from the built-in default. It must be set
        /// before the form loads, because RunUpdate reads its MSI and FileList elements.
        /// </summary>
        public XmlDocument DocLocal
        {
            get
            {
                return this.docLocal;
            }
            set
            {
                this.docLocal = value;
            }
        }

        /// <summary>
        /// Server manifest. RunUpdate reads the same elements from it and, after a successful
        /// update, saves it as the new local update.xml.
        /// </summary>
        public XmlDocument DocServer
        {
            get
            {
                return this.docServer;
            }
            set
            {
                this.docServer = value;
            }
        }

        /// <summary>
        /// Runs on the worker thread, so every control change is wrapped in Invoke. Any exception,
        /// such as a missing element or a version or date that cannot be parsed, ends the
        /// application through the catch block.
        /// </summary>
        private void RunUpdate()
        {
            string localVer;
            string serverVer;
            string localMsi;
            string serverMsi;
            string setupDir;
            string setupPath;
            XmlElement localList;
            XmlElement serverList;
            DateTime serverDate;
            XmlNode localItem;
            string localPath;
            string remoteUrl;
            try
            {
                localVer = this.DocLocal.DocumentElement["MSI"].Attributes["ver"].Value;
                serverVer = this.DocServer.DocumentElement["MSI"].Attributes["ver"].Value;
                localMsi = this.DocLocal.DocumentElement["MSI"].InnerText;
                serverMsi = this.DocServer.DocumentElement["MSI"].InnerText;
                // The installer path is taken only when the server names an MSI and the local
                // version is strictly lower. For example, local 1.0 against server 1.2 gives
                // CompareTo -1 and downloads, while equal versions give 0 and fall through to the
                // per-file update.
                if (serverMsi != "" && new Version(localVer).CompareTo(new Version(serverVer)) == -1)
                {
                    // The installer is saved in the user's Templates folder, with today's date in
                    // yyyyMMdd form in its name.
                    setupDir = Environment.GetFolderPath(Environment.SpecialFolder.Templates) + @"\";
                    setupPath = setupDir + "mkt_setup" + DateTime.Today.ToString("yyyyMMdd") + ".msi";
                    base.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        this.labTitle.Text = "正在下载安装程序...";
                        this.labTitle.Refresh();
                    }));
                    // If the download fails, DownFile has already shown the error. The form then
                    // just closes without saving the server manifest, so the next start tries
                    // again.
                    if (this.DownFile(serverMsi, setupPath))
                    {
                        if (this.Question("安装程序下载完成，是否现在运行它？"))
                        {
                            Process.Start(setupPath);
                        }
                        else
                        {
                            // Declining the prompt opens Explorer with the downloaded file
                            // selected.
                            Process explorer = new Process();
                            explorer.StartInfo.FileName = "explorer.exe";
                            explorer.StartInfo.Arguments = "/select," + setupPath;
                            explorer.Start();
                        }
                        // Saving the server manifest here marks this release as handled even if
                        // the user chose not to run the installer.
                        this.DocServer.Save(Application.StartupPath + @"\update.xml");
                    }
                    base.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        this.Close();
                    }));
                    // After the installer path, the per-file update is skipped.
                    return;
                }
                localList = this.DocLocal.DocumentElement["FileList"];
                serverList = this.DocServer.DocumentElement["FileList"];
                // A server item is downloaded when the local manifest has no item with that name
                // or lists an older date. Equal or newer local dates are left alone; for example,
                // a server date one day later than the local one triggers a download.
                foreach (XmlNode item in serverList.ChildNodes)
                {
                    string name = item.Attributes["name"].Value;
                    serverDate = System.Convert.ToDateTime(item.Attributes["date"].Value);
                    localItem = localList.SelectSingleNode("item[@name='" + name + "']");
                    if ((localItem == null) || (System.Convert.ToDateTime(localItem.Attributes["date"].Value) < serverDate))
                    {
                        // Each file is written next to this executable under its listed name and
                        // fetched from upPath plus that same name.
                        localPath = Application.StartupPath + @"\" + name;
                        remoteUrl = Program.upPath + name;
                        base.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            this.labTitle.Text = "正在更新文件" + name;
                            this.labTitle.Refresh();
                        }));
                        // One failed download stops the whole update without saving the manifest.
                        // Files already replaced stay replaced, and the next start compares
                        // against the old local dates again.
                        if (!this.DownFile(remoteUrl, localPath))
                        {
                            Application.Exit();
                            return;
                        }
                    }
                }
                // Reached only when every needed file downloaded. The manifest is saved before
                // RunApp starts the main program.
                this.Alert("系统升级成功！");
                this.DocServer.Save(Application.StartupPath + @"\update.xml");
                Program.RunApp();
                // Closing the form on the UI thread ends Application.Run in Main.
                base.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    this.Close();
                }));
            }
            catch (Exception)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Returns true only when the user clicks Yes.
        /// </summary>
        public bool Question(string msg)
        {
            DialogResult result = MessageBox.Show(msg, "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }

        private void ERR(string msg)
        {
            MessageBox.Show(msg, "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        private void Alert(string msg)
        {
            MessageBox.Show(msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Streams url to localPath, overwriting any existing file, and drives the progress bar
        /// from the byte count. If any step throws, it shows the error, opens a fixed web page and
        /// returns false; a partly written file stays on disk.
        /// </summary>
        private bool DownFile(string url, string localPath)
        {
            Uri uri;
            HttpWebRequest request;
            HttpWebResponse response = null;
            Stream stream = null;
            FileStream fileStream = null;
            byte[] buffer;
            long length;
            int nReadSize;
            bool result;
            try
            {
                uri = new Uri(url);
                request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
                request.ContentType = "application/x-www-form-urlencoded";
                // A null Proxy makes the request connect directly instead of through the system
                // proxy.
                request.Proxy = null;
                response = (HttpWebResponse)request.GetResponse();
                stream = response.GetResponseStream();
                fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                length = response.ContentLength;
                base.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    // ContentLength is -1 when the server sends no length, and Math.Max turns that
                    // into a Maximum of 0.
                    this.pBar.Maximum = System.Convert.ToInt32(Math.Max(length, 0));
                    this.pBar.Value = 0;
                }));
                // Reads in chunks of up to 1048576 bytes. A read that returns zero bytes marks the
                // end of the response.
                buffer = new byte[1048576];
                nReadSize = stream.Read(buffer, 0, buffer.Length);
                while (nReadSize > 0)
                {
                    fileStream.Write(buffer, 0, nReadSize);
                    base.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        try
                        {
                            // When the running total passes Maximum, for example when Maximum is
                            // 0, ProgressBar throws ArgumentOutOfRangeException; the empty catch
                            // ignores it and the download carries on.
                            this.pBar.Value += nReadSize;
                        }
                        catch
                        {
                        }
                    }));
                    nReadSize = stream.Read(buffer, 0, buffer.Length);
                    stream.Flush();
                }
                base.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    // Filling the bar at the end covers the cases where increments were dropped or
                    // Maximum was 0.
                    this.pBar.Value = this.pBar.Maximum;
                }));
                fileStream.Close();
                stream.Close();
                response.Close();
                result = true;
            }
            catch (Exception exception)
            {
                // The null-conditional calls close only the objects that were opened before the
                // failure.
                fileStream?.Close();
                stream?.Close();
                response?.Close();
                this.ERR("升级文件下载失败：\n" + exception.Message);
                Process.Start("http://yz.vendor.example/ksreg_server/uplogs.php?softcode=1000001");
                result = false;
            }
            return result;
        }

        private void FormUpdate_Load(object sender, EventArgs e)
        {
            // Starting the worker in Load means the form's handle exists before RunUpdate calls
            // Invoke.
            this.updateThread = new Thread(RunUpdate);
            this.updateThread.IsBackground = true;
            this.updateThread.Start();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // ExitThread ends this UI thread's message loop, so Application.Run in Main returns.
            // The background worker does not hold the process open.
            Application.ExitThread();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("http://yz.vendor.example/ksreg_server/uplogs.php?softcode=1000001");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pBar = new System.Windows.Forms.ProgressBar();
            this.labTitle = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            base.SuspendLayout();
            this.pBar.Location = new System.Drawing.Point(21, 42);
            this.pBar.Name = "pBar";
            this.pBar.Size = new System.Drawing.Size(653, 34);
            this.pBar.TabIndex = 0;
            this.labTitle.AutoSize = true;
            this.labTitle.Location = new System.Drawing.Point(20, 27);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new System.Drawing.Size(53, 12);
            this.labTitle.TabIndex = 1;
            this.labTitle.Text = "下载进度";
            this.btnCancel.Location = new System.Drawing.Point(576, 82);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(20, 87);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(185, 12);
            this.linkLabel1.TabIndex = 3;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "下载缓慢？到这里来下载完整版！";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 12f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(695, 119);
            base.ControlBox = false;
            base.Controls.Add(this.linkLabel1);
            base.Controls.Add(this.btnCancel);
            base.Controls.Add(this.labTitle);
            base.Controls.Add(this.pBar);
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            base.Name = "FormUpdate";
            base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            base.Load += new System.EventHandler(this.FormUpdate_Load);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        private System.Xml.XmlDocument docServer;

        private System.Xml.XmlDocument docLocal;

    }
}
