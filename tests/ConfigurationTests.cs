/*
 * Checks how the worker uses QVSConfig.xml. Each job is announced in the diagnostics file, a
 * missing file or Logs folder ends the worker, the start-up launch follows pvNOW_ST_IMAGE, and a
 * tick launches only the jobs whose cycle, day and hour rules match. Each test resets the shared
 * data folder, points the jobs at a local WebSource, runs ServiceWorkerMethod on its own thread
 * and aborts it, then judges the run by the image files and diagnostics text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QVSImageService.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void BuildingTheJobListAddsEachJobOrEndsTheWorkerWithoutAFileOrLogsFolder()
        {
            // Radar has a one-minute cycle and no delay, and launch at start is off, so its image
            // can only come from a tick. That shows the worker got past building the job list.
            using (WebSource web = new WebSource())
            {
                Data.Reset();
                Data.WriteConfig(false, Data.Job("Radar", web.Url("Radar.png"), 1, 0), Data.Job("Chart", web.Url("Chart.png"), 2880, 5), Data.Job("Season", web.Url("Season.png"), 86400, 5));
                TestService service = new TestService();
                Thread worker = service.RunWorker();
                Assert.True(Data.WaitFor(() => File.Exists(Data.Image("Radar.png")), 10));
                service.EndWorker(worker);

                string log = Data.Diagnostics();
                Assert.Contains("Added Image Class Radar with lapse time = 1 and delay time = 0", log);
                // Lapse times over a day or a month stay in minutes.
                Assert.Contains("Added Image Class Chart with lapse time = 2880 and delay time = 5", log);
                Assert.Contains("Added Image Class Season with lapse time = 86400 and delay time = 5", log);
            }

            Data.Reset();
            // With no QVSConfig.xml the method returns on the test thread, and the checked text
            // starts the file-not-found message from loading the configuration.
            new TestService().ServiceWorkerMethod();
            Assert.Contains("A error occur in the initialisation  (2180) [Could not find file", Data.Diagnostics());

            // With a file where the Logs folder belongs, the folder can't be made nor the
            // diagnostics file opened, and the worker still ends without an error.
            Directory.Delete(Data.Folder + @"\Logs", true);
            File.WriteAllText(Data.Folder + @"\Logs", "");
            try
            {
                new TestService().ServiceWorkerMethod();
            }
            finally
            {
                // Removing the file lets the next QVSConfig constructor make the Logs folder again
                // for the tests that follow.
                File.Delete(Data.Folder + @"\Logs");
            }
        }

        [Fact]
        public void ImmediateLaunchRunsTheJobsWithNoDelayWhenSelected()
        {
            using (WebSource web = new WebSource())
            {
                foreach (bool selected in new[] { true, false })
                {
                    // This is the number of minutes since UTC midnight, which is at least 1. At
                    // 10:30 it is 630, which gives NoDelay 631 + 0 and Delayed 630 + 1, and 631
                    // does not divide 630.
                    int minute = (int)Data.SafeMinute().TimeOfDay.TotalMinutes;
                    Data.Reset();
                    // Neither job's lapse plus delay divides this minute, so no tick launches them.
                    Data.WriteConfig(selected, Data.Job("NoDelay", web.Url("NoDelay.png"), minute + 1, 0), Data.Job("Delayed", web.Url("Delayed.png"), minute, 1));
                    TestService service = new TestService();
                    Thread worker = service.RunWorker();
                    Thread.Sleep(3000);
                    service.EndWorker(worker);

                    // With the parameter True only NoDelay is fetched at start, and Delayed is
                    // never fetched, because its delay leaves it to the ticks.
                    Assert.Equal(selected, File.Exists(Data.Image("NoDelay.png")));
                    Assert.False(File.Exists(Data.Image("Delayed.png")));
                    Assert.Equal(!selected, Data.Diagnostics().Contains("Initial Launch of  Image jobs was not selected"));
                }
            }
        }

        [Fact]
        public void TickLaunchesTheJobsWhoseCycleDayAndHoursMatch()
        {
            using (WebSource web = new WebSource())
            {
                DateTime now = Data.SafeMinute();
                int minute = (int)now.TimeOfDay.TotalMinutes;
                // Each Other job breaks exactly one rule. (now.Hour % 23) + 1 turns hour 23 into 1
                // and any other hour h into h + 1, and (now.Day % 28) + 1 turns day 28 into 1 and
                // day 31 into 4, so neither ever equals now. OtherMinute's cycle of minute + 1
                // cannot divide minute.
                int otherHour = (now.Hour % 23) + 1;
                Data.Reset();
                Data.WriteConfig(false,
                    Data.Job("Every", web.Url("Every.png"), 1, 0),
                    Data.Job("OtherMinute", web.Url("OtherMinute.png"), 1, minute),
                    Data.Job("Weekday", web.Url("Weekday.png"), 1, 0, 1, (int)now.DayOfWeek),
                    Data.Job("OtherWeekday", web.Url("OtherWeekday.png"), 1, 0, 1, ((int)now.DayOfWeek + 1) % 7),
                    Data.Job("MonthDay", web.Url("MonthDay.png"), 1, 0, 2, now.Day),
                    Data.Job("OtherMonthDay", web.Url("OtherMonthDay.png"), 1, 0, 2, (now.Day % 28) + 1),
                    Data.Job("YearDay", web.Url("YearDay.png"), 1, 0, 3, now.DayOfYear),
                    Data.Job("OtherYearDay", web.Url("OtherYearDay.png"), 1, 0, 3, now.DayOfYear + 1),
                    Data.Job("InHours", web.Url("InHours.png"), 1, 0, 0, 0, now.Hour, now.Hour),
                    Data.Job("OutOfHours", web.Url("OutOfHours.png"), 1, 0, 0, 0, otherHour, otherHour),
                    Data.Job("NoWindow", web.Url("NoWindow.png"), 1, 0, 0, 0, -1, otherHour));
                // NoWindow is expected to launch even though its EndHour is not the current hour,
                // because a StartHour of -1 sets no window.
                string[] launched = { "Every", "Weekday", "MonthDay", "YearDay", "InHours", "NoWindow" };
                TestService service = new TestService();
                Thread worker = service.RunWorker();
                Assert.True(Data.WaitFor(() => launched.All(job => File.Exists(Data.Image(job + ".png"))), 15));
                // The extra second lets any job that matched wrongly write its file before the
                // folder is compared.
                Thread.Sleep(1000);
                service.EndWorker(worker);

                // Comparing the whole Images folder, not only the expected files, fails on any
                // extra image.
                Assert.Equal(launched.OrderBy(job => job), Directory.GetFiles(Data.Folder + @"\Images").Select(Path.GetFileNameWithoutExtension).OrderBy(job => job));
            }
        }
    }
}
