/*
 * Helpers shared by the tests. TestService exposes the service's protected handlers and private
 * worker thread, and runs or aborts the worker directly. Data resets and fills the QVSData folder,
 * writes job configurations, reads the diagnostics file and counts event log entries. WebSource is
 * the loopback HTTP server that job URLs point at.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using QVSConfiguration;

// The tests share the service's one data folder, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QVSImageService.Tests
{
    /// <summary>
    /// Calls the service's handlers as the service control manager does.
    /// </summary>
    internal class TestService : srvcQVSImages
    {
        public void RunOnStart() { OnStart(new string[0]); }
        public void RunOnStop() { OnStop(); }
        public void RunOnPause() { OnPause(); }
        public void RunOnContinue() { OnContinue(); }

        public Thread Worker
        {
            // The private workerThread field is read by reflection. If that field is renamed,
            // GetField returns null and GetValue throws.
            get { return (Thread)typeof(srvcQVSImages).GetField("workerThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this); }
        }

        public Thread RunWorker()
        {
            Thread worker = new Thread(ServiceWorkerMethod);
            worker.Start();
            return worker;
        }

        // Aborts the worker as OnStop does; the worker closes its diagnostics file as it ends.
        public void EndWorker(Thread worker)
        {
            // Join waits until the aborted worker has fully ended, so the diagnostics file can be
            // read right after.
            worker.Abort();
            worker.Join();
        }
    }

    internal static class Data
    {
        /// <summary>
        /// Creating a QVSConfig also makes the Logs folder, so the diagnostics file has somewhere
        /// to go.
        /// </summary>
        public static readonly string Folder = new QVSConfig().ApplicationDataFolder;
        public static readonly string DiagnosticsFile = Folder + @"\Logs\svcImgDiagnostics.txt";

        public static string Image(string name) { return Folder + @"\Images\" + name; }

        public static void Reset()
        {
            // File.Delete ignores a missing file, but the Images folder needs the Exists check
            // because Directory.Delete throws when it is missing.
            File.Delete(Folder + @"\QVSConfig.xml");
            File.Delete(DiagnosticsFile);
            if (Directory.Exists(Folder + @"\Images"))
            {
                Directory.Delete(Folder + @"\Images", true);
            }
        }

        public static void WriteConfig(bool launchAtStart, params string[] jobs)
        {
            // The bool is concatenated as True or False. pvSVC_IMAGE is always True, so errors
            // reach the diagnostics file.
            File.WriteAllText(Folder + @"\QVSConfig.xml", "<QVSConfig><Parameters><Parameter ID=\"pvNOW_ST_IMAGE\">" + launchAtStart
                + "</Parameter><Parameter ID=\"pvSVC_IMAGE\">True</Parameter></Parameters><ImageJobs>" + string.Concat(jobs) + "</ImageJobs></QVSConfig>");
        }

        /// <summary>
        /// The defaults give day mode 0 and hours of -1, a job with no day rule and no hour window
        /// that is limited only by its lapse and delay.
        /// </summary>
        public static string Job(string name, string url, int lapse, int delay, int dayMode = 0, int dayInterval = 0, int startHour = -1, int endHour = -1)
        {
            return string.Format("<ImageJob Name=\"{0}\" URL=\"{1}\" LapseTime=\"{2}\" DelayOffset=\"{3}\" DayMode=\"{4}\" DayInterval=\"{5}\" StartHour=\"{6}\" EndHour=\"{7}\"/>",
                name, url, lapse, delay, dayMode, dayInterval, startHour, endHour);
        }

        public static string Diagnostics() { return File.ReadAllText(DiagnosticsFile); }

        // The current UTC time, kept clear of a minute's end and of midnight, so that the worker's
        // first tick falls in the same minute, hour and day.
        public static DateTime SafeMinute()
        {
            DateTime now = DateTime.UtcNow;
            // At 10:30:55 it sleeps until 10:31:00, and at 00:00:20 it waits until 00:01:00, so
            // the minute of the day returned is at least 1.
            while (now.Second >= 50 || now.TimeOfDay.TotalMinutes < 1)
            {
                Thread.Sleep(1000);
                now = DateTime.UtcNow;
            }
            return now;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            // Checking once more after the deadline counts a condition that became true during the
            // last sleep.
            return condition();
        }

        public static int EventCount(long eventID, string message)
        {
            int count = 0;
            using (System.Diagnostics.EventLog log = new System.Diagnostics.EventLog("Application"))
            {
                foreach (System.Diagnostics.EventLogEntry entry in log.Entries)
                {
                    if (entry.Source == "QVSImageService" && entry.InstanceId == eventID && entry.Message == message)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }

    /// <summary>
    /// A web source on 127.0.0.1 that serves "image NAME" for each path NAME and counts requests.
    /// </summary>
    internal sealed class WebSource : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private int requests;

        public WebSource()
        {
            prefix = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The probe is stopped so the port can be
            // taken by a listener, or left closed for a failing URL.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public int Requests { get { return requests; } }

        public string Url(string name) { return prefix + name; }

        public static byte[] Content(string name) { return Encoding.ASCII.GetBytes("image " + name); }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The request is counted before the reply is written, so Requests can rise
                    // before the client has the bytes.
                    Interlocked.Increment(ref requests);
                    // A request for /radar.png gets "image radar.png", the same bytes Content
                    // gives the tests to compare.
                    byte[] body = Content(context.Request.Url.AbsolutePath.TrimStart('/'));
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        /// <summary>
        /// Closing the listener makes the blocked GetContext throw, which ends Serve.
        /// </summary>
        public void Dispose() { listener.Close(); }
    }
}
