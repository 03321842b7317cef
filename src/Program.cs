/*
 * Starts the updater, letting only one instance run at a time through a named mutex. It loads the
 * local manifest, or a built-in default when update.xml is absent, and the server manifest from
 * upPath, then compares their PublishDate values. A newer server date opens FormUpdate with both
 * documents. Otherwise, or when loading or parsing throws, it starts the main executable through
 * RunApp.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
namespace AppStart
{
    internal static class Program
    {
        /// <summary>
        /// Base URL for the server manifest and the update files, taken from the upPath app setting
        /// with a built-in fallback. File names are appended directly to it, so it needs a trailing
        /// slash.
        /// </summary>
        public static string upPath = System.Configuration.ConfigurationManager.AppSettings["upPath"] ?? "http://update.vendor.example/ydzs/";

        [STAThread]
        private static void Main()
        {
            bool createdNew;
            // Only the first instance, where createdNew is true, does any work; a second start
            // exits at once.
            Mutex mutex = new Mutex(false, "updater_ QQhlzg_Update_EXE", out createdNew);
            if (createdNew)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    XmlDocument docLocal = new XmlDocument();
                    string path = Application.StartupPath + @"\update.xml";
                    if (!File.Exists(path))
                    {
                        docLocal.LoadXml(GetXml());
                    }
                    else
                    {
                        docLocal.Load(path);
                    }
                    XmlDocument docServer = new XmlDocument();
                    path = upPath + "update.xml";
                    docServer.Load(path);
                    DateTime localDate = System.Convert.ToDateTime(docLocal.DocumentElement["PublishDate"].InnerText);
                    DateTime serverDate = System.Convert.ToDateTime(docServer.DocumentElement["PublishDate"].InnerText);
                    // Equal dates skip the update. For example, a server date one day later than
                    // the local one opens the form.
                    if (localDate < serverDate)
                    {
                        FormUpdate form = new FormUpdate();
                        form.DocLocal = docLocal;
                        form.DocServer = docServer;
                        Application.Run(form);
                        // KeepAlive keeps the mutex reachable until the form closes, so the
                        // single-instance check holds for the whole update.
                        GC.KeepAlive(mutex);
                        return;
                    }
                }
                catch (Exception)
                {
                }
                // Reached when no update is needed or when loading the manifests threw.
                RunApp();
            }
        }

        /// <summary>
        /// Default manifest used when update.xml is missing. It has an empty MSI element, and its
        /// PublishDate, MSI version and item dates are the baseline that the server manifest is
        /// compared against.
        /// </summary>
        private static string GetXml()
        {
            StringBuilder builder = new StringBuilder(string.Empty);
            builder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            builder.Append("<Application Name=\"ydzs\" version=\"1.0\">");
            builder.Append("<PublishDate>2012-7-27</PublishDate>");
            builder.Append("<Request>False</Request>");
            builder.Append("<MSI ver=\"1.0\"></MSI>");
            builder.Append("<FileList>");
            builder.Append("<item name=\"FluorineFx.dll\" date=\"2012-6-1\"></item>");
            builder.Append("<item name=\"log4net.dll\" date=\"2012-6-1\"></item>");
            builder.Append("<item name=\"System.Core.dll\" date=\"2012-6-1\"></item>");
            builder.Append("<item name=\"GameOver.dll\" date=\"2012-6-1\"></item>");
            builder.Append("<item name=\"ydzs.exe\" date=\"2012-7-27\"></item>");
            builder.Append("</FileList>");
            builder.Append("</Application>");
            return builder.ToString();
        }

        public static void RunApp()
        {
            // Starts the main executable from this folder, then ends the calling thread's message
            // loop.
            Process.Start(Application.StartupPath + @"\ydzs.exe");
            Application.DoEvents();
            Application.ExitThread();
        }

    }
}
