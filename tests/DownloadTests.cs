/*
 * Checks the download step: a launched job's image file is overwritten with the bytes the source
 * served, and a failed download is logged while the worker keeps launching the other jobs.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace QVSImageService.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void LaunchedJobReplacesItsImageWithTheServedBytes()
        {
            using (WebSource web = new WebSource())
            {
                Data.Reset();
                Data.WriteConfig(true, Data.Job("Radar", web.Url("radar.png"), 1, 0));
                Directory.CreateDirectory(Data.Folder + @"\Images");
                // This old text must be replaced. The file name is the job name plus the URL's
                // extension, so the URL radar.png writes Radar.png holding "image radar.png".
                File.WriteAllText(Data.Image("Radar.png"), "the image before");
                TestService service = new TestService();
                Thread worker = service.RunWorker();
                Assert.True(Data.WaitFor(() => web.Requests > 0, 10));
                // A request is counted before its reply is written, hence the short wait.
                Thread.Sleep(500);
                service.EndWorker(worker);

                Assert.Equal(WebSource.Content("radar.png"), File.ReadAllBytes(Data.Image("Radar.png")));
            }
        }

        [Fact]
        public void FailedDownloadIsLoggedAndTheSchedulerGoesOn()
        {
            // The probe releases this port, so nothing listens there and the connection is
            // refused.
            int closedPort = WebSource.FreePort();
            using (WebSource web = new WebSource())
            {
                Data.Reset();
                // Broken is launched at once and fails; Ticking has a delay, so only the tick launches it.
                Data.WriteConfig(true, Data.Job("Broken", "http://127.0.0.1:" + closedPort + "/broken.png", 1, 0), Data.Job("Ticking", web.Url("ticking.png"), 0, 1));
                TestService service = new TestService();
                Thread worker = service.RunWorker();
                Assert.True(Data.WaitFor(() => File.Exists(Data.Image("Ticking.png")), 10));
                Thread.Sleep(500);
                // A live worker thread after Broken's failure shows the error did not end the
                // scheduler.
                Assert.True(worker.IsAlive);
                service.EndWorker(worker);

                Assert.Contains("Image Job Launcher Routine - Error: ", Data.Diagnostics());
                Assert.False(File.Exists(Data.Image("Broken.png")));
            }
        }
    }
}
