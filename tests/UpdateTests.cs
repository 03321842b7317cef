/*
 * Runs the updater's start-up and its update window against a local HTTP server and checks what
 * each one fetches, writes and starts. The shared statics are set up once: a dedicated UI thread,
 * a free loopback port and a listener that serves whatever is in Files. Each test fills Files,
 * drives a part through Run and then reads Requests, the files written under the startup folder
 * and the trace files that the started programs leave. The constructor resets the shared state and
 * deletes leftover files, so the tests do not depend on each other's order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using AppStart;
using Xunit;

public class UpdateTests : IDisposable
{
    static readonly string Dir = Application.StartupPath;
    // The program's parts run one after another on one thread, since Mono's Windows Forms sends a quit posted
    // on another thread (Application.Exit in FormUpdate) to the first thread that used it.
    static readonly BlockingCollection<ThreadStart> Parts = UiThread();
    /// <summary>
    /// FreePort must run before Serve, because static initializers run in textual order and Server
    /// reads Url.
    /// </summary>
    static readonly string Url = "http://127.0.0.1:" + FreePort() + "/ydzs/";
    static readonly HttpListener Server = Serve();
    // The test server's files under /ydzs/: a name it lacks gets 404, one set to null waits for Release, then 404.
    static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    /// <summary>
    /// Requests is filled from the listener's request threads under a lock and keeps the order in
    /// which the requests arrived.
    /// </summary>
    static readonly List<string> Requests = new List<string>();
    static readonly ManualResetEvent Release = new ManualResetEvent(false);
    const string Msi = "<MSI ver=\"1.0\"></MSI>";
    /// <summary>
    /// A local list with MSI version 1.0 and no file items.
    /// </summary>
    static readonly string Local = Xml("2012-7-27", Msi);
    /// <summary>
    /// The installer's expected path is the Templates folder plus a name stamped with today's date.
    /// SetupFile is the same path with forward slashes, used for the actual file operations.
    /// </summary>
    static readonly string Setup = Environment.GetFolderPath(Environment.SpecialFolder.Templates) + @"\" + "mkt_setup" + DateTime.Today.ToString("yyyyMMdd") + ".msi";
    static readonly string SetupFile = Setup.Replace('\\', '/');

    public UpdateTests()
    {
        // Points the program's downloads at the test server.
        Program.upPath = Url;
        Files.Clear();
        Requests.Clear();
        Release.Reset();
        Dispose();
        // The Templates folder may not exist, and the installer is saved into it.
        Directory.CreateDirectory(Path.GetDirectoryName(SetupFile));
    }

    public void Dispose()
    {
        // File.Delete does not throw for a missing file. SetupFile is rooted, so Path.Combine in
        // At returns it unchanged.
        foreach (string name in new[] { "update.xml", "ydzs.log", "explorer.log", "new.dll", "old.dll", SetupFile })
            File.Delete(At(name));
    }

    static int FreePort()
    {
        // Binding port 0 lets the system pick an unused port, which is then released for
        // HttpListener to take.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static HttpListener Serve()
    {
        HttpListener server = new HttpListener();
        server.Prefixes.Add(Url);
        server.Start();
        // Each request gets its own thread, so a request that is held until Release does not block
        // the others.
        new Thread(() => { while (true) { HttpListenerContext c = server.GetContext(); new Thread(() => Answer(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        return server;
    }

    static void Answer(HttpListenerContext c)
    {
        string name = c.Request.Url.AbsolutePath.Substring("/ydzs/".Length);
        byte[] body;
        lock (Requests) Requests.Add(name);
        // TryGetValue also leaves body null for an unknown name. Only a name that is present with
        // a null value waits, and both cases end in 404.
        if (Files.TryGetValue(name, out body) && body == null) Release.WaitOne();
        if (body == null) c.Response.StatusCode = 404;
        else
        {
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }
        c.Response.Close();
    }

    static BlockingCollection<ThreadStart> UiThread()
    {
        BlockingCollection<ThreadStart> parts = new BlockingCollection<ThreadStart>();
        // GetConsumingEnumerable blocks for the next part forever. Making the thread a background
        // thread lets the test process exit anyway.
        Thread thread = new Thread(() => { foreach (ThreadStart part in parts.GetConsumingEnumerable()) part(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return parts;
    }

    static string Xml(string date, string msi, params string[] items)
    {
        // Each item is "name date" split on the space, so "a.dll X" becomes <item name="a.dll"
        // date="X">.
        return "<Application Name=\"ydzs\"><PublishDate>" + date + "</PublishDate>" + msi + "<FileList>"
            + string.Concat(items.Select(i => "<item name=\"" + i.Split(' ')[0] + "\" date=\"" + i.Split(' ')[1] + "\"></item>")) + "</FileList></Application>";
    }

    static XmlDocument Doc(string xml)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc;
    }

    static FormUpdate Form(string local, string server)
    {
        // Sets both lists directly, so the window compares them without the program's start-up
        // step.
        return new FormUpdate { DocLocal = Doc(local), DocServer = Doc(server) };
    }

    static void Main()
    {
        GC.Collect();   // lets the Mutex of an earlier Main go
        GC.WaitForPendingFinalizers();
        // Program.Main is private, so it is reached through reflection.
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    // Runs a part of the program on the UI thread (after a quit that an earlier part left) until it returns, answering
    // each message box with answer and calling onForm with each update window; it gives back the windows' names and the boxes' texts.
    static List<string> Run(ThreadStart part, DialogResult answer = DialogResult.OK, Action<Form> onForm = null)
    {
        List<string> seen = new List<string>();
        ManualResetEvent done = new ManualResetEvent(false);
        // DoEvents first takes up a quit that an earlier part left behind, before this part shows
        // its own windows.
        Parts.Add(() => { Application.DoEvents(); part(); done.Set(); });
        // The loop waits 100 ms per turn, so 300 turns give the 30 s limit.
        for (int i = 0; !done.WaitOne(100); i++)
        {
            Assert.True(i < 300, "still running after 30 s: " + string.Join(", ", seen));
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                // Only message box forms have the msgbox_text field, and that is how boxes are
                // told apart from the update window.
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                string name = text == null ? form.Name : (string)text.GetValue(form);
                if (!seen.Contains(name)) seen.Add(name);
                // DialogResult must be set on the form's own thread. Setting it closes the box
                // with the given answer.
                if (text != null) form.Invoke(new MethodInvoker(() => form.DialogResult = answer));
                else if (onForm != null) onForm(form);
            }
        }
        return seen;
    }

    static string At(string name)
    {
        return Path.Combine(Dir, name);
    }

    // Whether the file (ydzs.exe's trace, say) is there within the seconds.
    static bool Appears(string name, int seconds = 10)
    {
        for (int i = 0; i < seconds * 10 && !File.Exists(At(name)); i++) Thread.Sleep(100);
        return File.Exists(At(name));
    }

    [Fact]
    public void StartUpCheck()
    {
        // When the local list matches the server's, only update.xml is fetched, no update window
        // opens and ydzs is started.
        File.WriteAllText(At("update.xml"), Xml("2012-8-1", Msi));
        Files["update.xml"] = Encoding.UTF8.GetBytes(Xml("2012-8-1", Msi));
        Assert.DoesNotContain("FormUpdate", Run(Main));
        Assert.Equal(new[] { "update.xml" }, Requests);
        Assert.True(Appears("ydzs.log"));

        Dispose();   // no update.xml: the built-in list's 2012-7-27 is older
        Assert.Contains("FormUpdate", Run(Main));
        Assert.True(File.Exists(At("update.xml")));
        Assert.True(Appears("ydzs.log"));

        Dispose();
        // The fresh port has no listener, so the check fails, yet ydzs still starts.
        Program.upPath = "http://127.0.0.1:" + FreePort() + "/ydzs/";
        Run(Main);
        Assert.True(Appears("ydzs.log"));
    }

    [Fact]
    public void FileUpdate()
    {
        // same.dll keeps its date and is skipped, old.dll has a newer date, and new.dll is missing
        // locally. The 100000-byte body makes the download span more than one small buffer.
        string server = Xml("2012-8-1", Msi, "same.dll 2012-6-1", "old.dll 2012-8-1", "new.dll 2012-8-1");
        Files["old.dll"] = new byte[] { 1, 2, 3 };
        Files["new.dll"] = Encoding.UTF8.GetBytes(new string('n', 100000));
        Files["same.dll"] = new byte[] { 9 };
        string local = Xml("2012-7-27", Msi, "same.dll 2012-6-1", "old.dll 2012-6-1");

        Assert.Contains("系统升级成功！", Run(() => Application.Run(Form(local, server))));
        Assert.Equal(new[] { "old.dll", "new.dll" }, Requests);
        Assert.Equal(Files["old.dll"], File.ReadAllBytes(At("old.dll")));
        Assert.Equal(Files["new.dll"], File.ReadAllBytes(At("new.dll")));
        // Both sides are parsed again, so formatting does not matter. The local update.xml must be
        // replaced by the server's list.
        Assert.Equal(Doc(server).OuterXml, Doc(File.ReadAllText(At("update.xml"))).OuterXml);
        Assert.True(Appears("ydzs.log"));
    }

    [Fact]
    public void InstallerUpdate()
    {
        // The server's MSI version 1.1 is newer than the local 1.0, so only the installer is
        // fetched and new.dll is not.
        string server = Xml("2012-8-1", "<MSI ver=\"1.1\">" + Url + "setup.msi</MSI>", "new.dll 2012-8-1");
        Files["setup.msi"] = new byte[] { 4, 5, 6 };
        Files["new.dll"] = new byte[] { 7 };

        // Answering No to running the installer still leads to explorer.exe /select being started
        // on the saved file.
        Assert.Contains("安装程序下载完成，是否现在运行它？", Run(() => Application.Run(Form(Local, server)), DialogResult.No));
        Assert.Equal(new[] { "setup.msi" }, Requests);
        Assert.Equal(Files["setup.msi"], File.ReadAllBytes(SetupFile));
        Assert.True(Appears("explorer.log"));
        // Mono splits Arguments as a shell would, dropping the path's backslash
        Assert.Equal("explorer.exe /select," + Setup.Replace(@"\", ""), File.ReadAllText(At("explorer.log")).Trim());
        Assert.True(File.Exists(At("update.xml")));

        Requests.Clear();   // equal MSI vers: the file list is used
        Run(() => Application.Run(Form(Local.Replace("1.0", "1.1"), server)));
        Assert.Equal(new[] { "new.dll" }, Requests);
        Assert.True(Appears("ydzs.log"));

        Requests.Clear();   // vers compare as numbers: 1.9 is older than 1.10
        Run(() => Application.Run(Form(Local.Replace("1.0", "1.9"), server.Replace("1.1", "1.10"))), DialogResult.No);
        Assert.Equal(new[] { "setup.msi" }, Requests);
    }

    [Fact]
    public void DownloadFailure()
    {
        // missing.dll has no entry in Files, so it gets 404. No update.xml is written and ydzs is
        // not started.
        string server = Xml("2012-8-1", Msi, "missing.dll 2012-8-1");
        List<string> seen = Run(() => Application.Run(Form(Local, server)));
        Assert.Contains(seen, s => s.StartsWith("升级文件下载失败：\n"));
        Assert.False(File.Exists(At("update.xml")));
        Assert.False(Appears("ydzs.log", 3));
    }

    [Fact]
    public void Cancel()
    {
        string server = Xml("2012-8-1", Msi, "new.dll 2012-8-1");
        // A null entry makes the server hold the download until Release is set.
        Files["new.dll"] = null;
        FormUpdate form = null;
        Run(() => Application.Run(form = Form(Local, server)), DialogResult.OK, f =>
        {
            // Cancel is clicked once, as soon as the held request has arrived, and the click runs
            // on the form's thread.
            lock (Requests) if (Requests.Count == 1) f.Invoke(new MethodInvoker(((Button)f.Controls["btnCancel"]).PerformClick));
        });
        Release.Set();   // the waiting download now fails: answer its box until the update's thread ends
        // Join runs as a part, so Run keeps answering boxes while the update thread finishes.
        Run(((Thread)typeof(FormUpdate).GetField("updateThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Join);
        Assert.False(File.Exists(At("update.xml")));
    }

    [Fact]
    public void SingleInstance()
    {
        // Holding the named mutex makes Main find another instance running, so it fetches nothing
        // and does not start ydzs.
        using (new Mutex(false, "updater_ QQhlzg_Update_EXE"))
        {
            Run(Main);
        }
        Assert.Empty(Requests);
        Assert.False(Appears("ydzs.log", 3));
    }
}
