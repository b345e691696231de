/*
 * Runs a Windows service whose worker thread loads every configured image job once, then wakes
 * about once a minute to decide which jobs to start. Each decision takes the current UTC minute of
 * the day, checks whether it is a multiple of the job's lapse plus delay, and then applies
 * optional day and hour filters. A job that passes is handed to a separate thread that runs the
 * image download. OnPause and OnStop share the static pause event with the worker loop, and OnStop
 * finally aborts the worker. The worker, the launchers and the job threads all write to one
 * synchronized diagnostics file, which is recreated each time the worker starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using QVSConfiguration;
using QVSEventsHandler;

namespace QVSImageService
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    public class srvcQVSImages : System.ServiceProcess.ServiceBase
    {

        public srvcQVSImages()
        {
            workerThread = null;
            workerThreadIJob = null;
            // Created here so WriteLogEntry always has an instance; the event source itself is
            // only initialised in OnStart.
            classEventLog = new QVSEventsHandler.QVSEventsHandler();

            // This call is required by the Component Designer.
            InitializeComponent();

        }

        // srvcQVSImages overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Disposes the container only during managed disposal and only when it exists;
                // base.Dispose sits in finally so it still runs if that call throws.
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // The main entry point for the process
        [MTAThread()]
        [DebuggerNonUserCode()]
        public static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;

            // A single service instance is registered with the service control manager.
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new srvcQVSImages() };

            // Blocks for the life of the process, dispatching start, stop, pause and continue
            // requests to the overrides below.
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        private System.ComponentModel.IContainer components;

        // Required by the Component Designer
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "QVSImageService";
        }

        /// <summary>
        /// Snapshot of one job's schedule, read once when the worker starts. Lapse and delay are in
        /// minutes; dayMode 0 means no day filter, 1 weekday, 2 day of month, 3 day of year
        /// divisible by dayInterval; start and end hours are UTC and -1 disables them.
        /// </summary>
        private struct classElements
        {
            internal string imgClass;
            internal int lapseTime;
            internal int advanceDelay;
            internal int dayMode;
            internal int dayInterval;
            internal int startHour;
            internal int endHour;
        }

        private QVSEventsHandler.QVSEventsHandler classEventLog;
        private Thread workerThread;
        private Thread workerThreadIJob;
        // The worker's diagnostics file, held open while it runs; the job launchers write their
        // errors to it as well.
        private TextWriter fsLog;

        /// <summary>
        /// Starts signalled so the worker loop runs freely; OnPause and OnStop reset it so the loop
        /// blocks at its WaitOne until OnContinue sets it again. Being static, it is shared by
        /// every instance.
        /// </summary>
        private static ManualResetEvent pause = new ManualResetEvent(true);

        protected override void OnStart(string[] args)
        {
            // Must come before the first WriteLogEntry so the entries have an event source to go
            // to.
            classEventLog.InitialiseEventLog("QVSImageService");
            WriteLogEntry("The QVSImageService is starting", QVSLogEntryType.Information, 2001);

            try
            {
                if (workerThread == null || (workerThread.ThreadState & global::System.Threading.ThreadState.Unstarted | global::System.Threading.ThreadState.Stopped) != 0)
                {
                    workerThread = new Thread(ServiceWorkerMethod);
                    workerThread.Start();
                    WriteLogEntry("OnStart completed. Activated jobs are running.", QVSLogEntryType.Information, 2021);
                }
                else
                {
                    WriteLogEntry("OnStart completed. Activated jobs are NOT running.", QVSLogEntryType.Information, 2022);
                }
            }
            catch (Exception ex)
            {
                // Records the exception in the Visual Basic Err object while it is handled, and
                // clears it afterwards.
                ProjectData.SetProjectError(ex);
                WriteLogEntry("An error occured starting the worker thread operation: " + ex.Message, QVSLogEntryType.Warning, 2999);
                // On a failed start, the stop path logs the stop and halts any worker that did
                // begin.
                OnStop();
                ProjectData.ClearProjectError();
            }
        }

        protected override void OnStop()
        {
            WriteLogEntry("The QVSImageService is stopping", QVSLogEntryType.Information, 2002);
            // Asks the service control manager for 4 more seconds before it treats the stop as
            // hung.
            RequestAdditionalTime(4000);
            if (workerThread != null)
            {
                if (workerThread.IsAlive)
                {
                    // Blocks the loop at its next WaitOne; the 5-second sleep then gives the
                    // worker time before the abort raises ThreadAbortException in it, which its
                    // catch logs and its finally answers by closing the diagnostics file.
                    pause.Reset();
                    Thread.Sleep(5000);
                    workerThread.Abort();
                }
            }
            // Reports a clean exit to the service control manager.
            this.ExitCode = 0;
        }

        protected override void OnPause()
        {
            if (workerThread != null)
            {
                // The pause only takes effect at the worker's next WaitOne, which comes after its
                // current 60-second sleep, so it can lag by up to a minute.
                if (workerThread.IsAlive && (workerThread.ThreadState & (global::System.Threading.ThreadState.Suspended | global::System.Threading.ThreadState.SuspendRequested)) == 0)
                {
                    pause.Reset();
                    Thread.Sleep(5000);
                }
            }
        }

        protected override void OnContinue()
        {
            if (workerThread != null)
            {
                if ((workerThread.ThreadState & global::System.Threading.ThreadState.Suspended | global::System.Threading.ThreadState.SuspendRequested) != 0)
                {
                    // The event is manual-reset, so once set it stays open for every later pass of
                    // the loop until it is reset again.
                    pause.Set();
                }
            }
        }

        public void ServiceWorkerMethod()
        {
            bool blnEvent = true;
            bool blnExit = false;
            // Used only for setup; it is dropped after the immediate launch, and each launcher
            // creates its own.
            QVSConfiguration.QVSConfig objQVS = new QVSConfiguration.QVSConfig();
            System.DateTime dteUtc;
            int intEventTime = 0;
            int intSleepTime = 0;
            int intLastEvent = 0;
            List<classElements> lstImageJobs = new List<classElements>();
            classElements cElements = default(classElements);
            List<string> imgJobsList = new List<string>();

            // Until the diagnostics file is open, the catches below write to no file.
            fsLog = TextWriter.Null;
            try
            {

                // Deleting the old file means the diagnostics only ever hold the current run of
                // the worker.
                if (My.MyProject.Computer.FileSystem.FileExists(objQVS.ApplicationDataFolder + @"\Logs\svcImgDiagnostics.txt"))
                {
                    My.MyProject.Computer.FileSystem.DeleteFile(objQVS.ApplicationDataFolder + @"\Logs\svcImgDiagnostics.txt");
                }
                // Synchronized because the launcher and job threads write to the same writer while
                // the loop is writing.
                fsLog = TextWriter.Synchronized(new StreamWriter(objQVS.ApplicationDataFolder + @"\Logs\svcImgDiagnostics.txt", false));
                fsLog.WriteLine("QVS Image Work Thread - Initialising the worker thread. (2100)  @ " + DateAndTime.Now);

                // BUILD CLASS LIST
                imgJobsList = objQVS.GetImageJobsList();

                // If reading a job's settings throws, the jobs already added are kept, and that
                // job and all later ones are skipped.
                foreach (string imgJob in imgJobsList)
                {
                    cElements.imgClass = imgJob;
                    intSleepTime = objQVS.ImageLapseTime(imgJob);
                    if (intSleepTime > 1440)
                    {
                        // Lapses over a day stay in minutes too. The minute test's cycle restarts at
                        // midnight UTC, so such a job runs once a day at 00:00; DayMode picks the days.
                        if (intSleepTime > 43200)
                        {
                            // More than a month
                            cElements.lapseTime = intSleepTime;
                        }
                        else
                        {
                            // More than a day
                            cElements.lapseTime = intSleepTime;
                        }
                    }
                    else
                    {
                        cElements.lapseTime = intSleepTime;
                    }
                    cElements.advanceDelay = objQVS.ImageDelayOffset(imgJob);
                    cElements.dayMode = objQVS.DayMode(imgJob);
                    cElements.dayInterval = objQVS.DayOrInterval(imgJob);
                    cElements.startHour = objQVS.ImageStartHour(imgJob);
                    cElements.endHour = objQVS.ImageEndHour(imgJob);
                    // classElements is a struct, so Add stores a copy, and reusing cElements for
                    // the next job leaves earlier entries unchanged.
                    lstImageJobs.Add(cElements);
                    fsLog.WriteLine("QVS Image Work Thread - Added Image Class " + imgJob + " with lapse time = " + cElements.lapseTime + " and delay time = " + cElements.advanceDelay + " @ " + DateAndTime.Now);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                fsLog.WriteLine("QVS Image Work Thread - A error occur in the initialisation  (2180) [" + ex.Message + "] @ " + DateAndTime.Now);
                ProjectData.ClearProjectError();
            }

            // immediately launch jobs with delay time 0
            try
            {
                // Optional start-up burst: when the flag is on, jobs with no delay are launched at
                // once, one second apart.
                if (Conversions.ToBoolean(objQVS.GetParameterForID(QVSConfiguration.EnumSets.PValues.pvNOW_ST_IMAGE, false)))
                {
                    foreach (classElements currentCElements in lstImageJobs)
                    {
                        cElements = currentCElements;
                        if (cElements.advanceDelay == 0)
                        {
                            LaunchImage(cElements.imgClass);
                            fsLog.WriteLine("QVS Image Work Thread - Initial Launch of  Image Class " + cElements.imgClass + " performed @ " + DateAndTime.Now);
                            Thread.Sleep(1000);
                        }
                    }
                }
                else
                {
                    fsLog.WriteLine("QVS Image Work Thread - Initial Launch of  Image jobs was not selected");
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                fsLog.WriteLine("QVS Image Work Thread - A error occur in the immediate launch (2185): [" + ex.Message + "] @ " + DateAndTime.Now);
                ProjectData.ClearProjectError();
            }

            // Clean the conf object
            objQVS = null;

            try
            {
                do
                {

                    // With no jobs, either because none are configured or because setup failed
                    // before any was added, the loop ends and the worker thread finishes.
                    if (lstImageJobs.Count > 0)
                    {
                        // UTC time to accomodate any local time-zone offsets
                        dteUtc = DateAndTime.Now.ToUniversalTime();
                        // Minutes since midnight UTC, 0 to 1439; at 14:30 UTC this is 870.
                        intEventTime = ((dteUtc.Hour * 60) + dteUtc.Minute);
                        fsLog.WriteLine("QVS Image Work Thread - Ticked @ " + DateAndTime.Now);
                        fsLog.WriteLine("QVS Image Work Thread - Current tick = " + intEventTime);
                        fsLog.WriteLine("QVS Image Work Thread - Last tick = " + intLastEvent);
                        // Let some time go by as we don't need exact events
                        // Anyway Windows is not an RTOS so deterministic events won't happen
                        if (intEventTime != intLastEvent)
                        {
                            // Remembering the minute keeps the same minute from being processed
                            // twice on consecutive ticks.
                            intLastEvent = intEventTime;
                            foreach (classElements currentCElements in lstImageJobs)
                            {
                                cElements = currentCElements;
                                blnEvent = true;

                                // The delay lengthens the period rather than shifting it: a lapse
                                // of 15 and a delay of 5 give 20, so the job fires at minute
                                // counts 0, 20, 40 and so on (00:00, 00:20 UTC). With a lapse of
                                // 60 and no delay, 870 % 60 = 30 does not fire, but 900 (15:00)
                                // does.
                                intSleepTime = (cElements.lapseTime + cElements.advanceDelay);
                                // Mod-based scheduling
                                if ((intEventTime % intSleepTime) == 0)
                                {
                                    // Day/time controls
                                    if (cElements.dayMode > 0)
                                    {
                                        switch (cElements.dayMode)
                                        {
                                            case 1:
                                                // DayOfWeek casts to 0 for Sunday through 6 for
                                                // Saturday, so dayInterval 1 means Mondays only.
                                                if ((int)dteUtc.DayOfWeek != cElements.dayInterval)
                                                {
                                                    blnEvent = false;
                                                }

                                                break;
                                            case 2:
                                                // Compares the day of the month, so dayInterval 15
                                                // runs only on the 15th.
                                                if (DateAndTime.Day(dteUtc) != cElements.dayInterval)
                                                {
                                                    blnEvent = false;
                                                }

                                                break;
                                            case 3:
                                                {
                                                    // Runs only on days of the year divisible by the
                                                    // interval: with 7, day 14 gives 0 and runs, while
                                                    // day 15 gives 1 and is blocked.
                                                    if ((dteUtc.DayOfYear % cElements.dayInterval) > 0)
                                                    {
                                                        blnEvent = false;
                                                    }

                                                    break;
                                                }
                                        }
                                    }

                                    if (blnEvent)
                                    {
                                        // Hour limits apply only when both are 0 or more. A bound
                                        // of 0 leaves that side open, and both bounds are
                                        // inclusive: start 6 and end 18 allow 06:00 through 18:59
                                        // UTC.
                                        if ((cElements.startHour > -1) & (cElements.endHour > -1))
                                        {
                                            if ((cElements.startHour > 0) && (DateAndTime.Hour(dteUtc) < cElements.startHour))
                                            {
                                                blnEvent = false;
                                            }

                                            if (cElements.endHour > 0 && (DateAndTime.Hour(dteUtc) > cElements.endHour))
                                            {
                                                blnEvent = false;
                                            }
                                        }
                                    }

                                    if (blnEvent)
                                    {
                                        fsLog.WriteLine("QVS Image Work Thread -  " + cElements.imgClass + " met the criteria and will launch");
                                        // Launching returns as soon as the job thread starts, so a
                                        // slow download does not hold up the remaining jobs in
                                        // this pass.
                                        LaunchImage(cElements.imgClass);
                                    }
                                    else
                                    {
                                        fsLog.WriteLine("QVS Image Work Thread -  " + cElements.imgClass + " did not meet the specified criteria.");
                                    }
                                }
                                else
                                {
                                    fsLog.WriteLine("QVS Image Work Thread -  " + cElements.imgClass + " had a MOD value of > 0 and will NOT launch");
                                }
                            }
                        }

                        // This means we can pause/stop the service during the 60-second lapse
                        Thread.Sleep(60000);
                        // The sleep comes first, so a pause or stop request is noticed only once
                        // it ends.
                        pause.WaitOne();
                    }
                    else
                    {
                        blnExit = true;
                    }
                }
                while (!blnExit);

            }
            catch (Exception ex)
            {
                // Any exception, including the abort from OnStop, ends the loop; this entry marks
                // that the worker is exiting.
                ProjectData.SetProjectError(ex);
                fsLog.WriteLine("QVS Image Work Thread - Exiting thread (2190)  @ " + DateAndTime.Now);
                ProjectData.ClearProjectError();
            }
            finally
            {
                // The abort is raised again at the end of the catch, so the file is closed here.
                fsLog.Close();
            }
        }

        private void LaunchImage(string JobClass)
        {
            // Job Launcher
            QVSConfiguration.QVSConfig objQVS = new QVSConfiguration.QVSConfig();
            bool blnLogging = false;
            // The pvSVC_IMAGE parameter decides whether launch errors are written to the
            // diagnostics file.
            blnLogging = Conversions.ToBoolean(objQVS.GetParameterForID(QVSConfiguration.EnumSets.PValues.pvSVC_IMAGE));

            try
            {
                if (workerThreadIJob == null || (workerThreadIJob.ThreadState & global::System.Threading.ThreadState.Unstarted | global::System.Threading.ThreadState.Stopped) != 0)
                {
                    // The job runs on its own thread; the field keeps only the most recently
                    // started one.
                    workerThreadIJob = new Thread(ImgJobLauncher);
                    workerThreadIJob.Start(JobClass);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                if (blnLogging == true)
                {
                    fsLog.WriteLine("Launch Image Routine - Error: " + ex.Message + " @ " + DateAndTime.Now);
                }
                ProjectData.ClearProjectError();
            }
        }

        private void ImgJobLauncher(object className)
        {
            // The job class name arrives as the object passed to Thread.Start.
            string jobClass = className.ToString();
            ImageDownloadClass.ImageDownloadController objImgDown = new ImageDownloadClass.ImageDownloadController();
            QVSConfiguration.QVSConfig objQVS = new QVSConfiguration.QVSConfig();
            bool blnLogging = false;
            blnLogging = Conversions.ToBoolean(objQVS.GetParameterForID(QVSConfiguration.EnumSets.PValues.pvSVC_IMAGE));

            try
            {
                // Any exception from the download is caught here, so it ends only this job thread
                // and never reaches the service.
                objImgDown.DownloadImage(jobClass);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                if (blnLogging == true)
                {
                    // This writes to the shared diagnostics file, and so relies on the
                    // synchronized writer opened by the worker.
                    fsLog.WriteLine("Image Job Launcher Routine - Error: " + ex.Message + " @ " + DateAndTime.Now);
                }
                ProjectData.ClearProjectError();
            }
        }

        private void WriteLogEntry(string ErrorMessage, QVSEventsHandler.QVSLogEntryType MsgType, int EventID)
        {
            try
            {
                // Failures to write to the event log are swallowed, so logging can never abort a
                // start or stop.
                classEventLog.WriteLogEntry(ErrorMessage, MsgType, EventID);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
    }
}
