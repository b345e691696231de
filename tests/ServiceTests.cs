/*
 * Drives the service's OnStart, OnStop, OnPause and OnContinue handlers as the service control
 * manager would. It checks the Application event log entries they write, the worker they start,
 * the installer the assembly declares, and that a pause holds back scheduled downloads.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace QVSImageService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartWritesItsEntriesAndRunsTheWorker()
        {
            Data.Reset();
            // The event log keeps entries from earlier runs, so counts are taken before the call
            // and compared with one more after it.
            int starting = Data.EventCount(2001, "The QVSImageService is starting");
            int running = Data.EventCount(2021, "OnStart completed. Activated jobs are running.");
            TestService service = new TestService();

            service.RunOnStart();
            // With no configuration the worker ends at once and closes its diagnostics file.
            Assert.True(service.Worker.Join(10000));

            Assert.Equal(starting + 1, Data.EventCount(2001, "The QVSImageService is starting"));
            Assert.Equal(running + 1, Data.EventCount(2021, "OnStart completed. Activated jobs are running."));
            Assert.Contains("Initialising the worker thread. (2100)", Data.Diagnostics());
        }

        [Fact]
        public void StopWritesItsEntry()
        {
            Data.Reset();
            TestService service = new TestService();
            service.RunOnStart();
            // No configuration is written here, so the worker ends on its own before the stop is
            // counted.
            service.Worker.Join(10000);
            int stopping = Data.EventCount(2002, "The QVSImageService is stopping");

            // Mono's ServiceBase does not implement RequestAdditionalTime.
            Assert.Throws<NotImplementedException>(() => service.RunOnStop());

            Assert.Equal(stopping + 1, Data.EventCount(2002, "The QVSImageService is stopping"));
        }

        [Fact]
        public void InstallerFoundThroughRunInstallerInstallsTheService()
        {
            // Exactly one type may carry RunInstaller(true). Its installers must name the same
            // service, start it automatically and run it as LocalSystem.
            Type found = Assert.Single(typeof(srvcQVSImages).Assembly.GetTypes(),
                type => type.GetCustomAttributes(typeof(System.ComponentModel.RunInstallerAttribute), false)
                    .Any(attribute => ((System.ComponentModel.RunInstallerAttribute)attribute).RunInstaller));
            Installer installer = (Installer)Activator.CreateInstance(found);

            ServiceInstaller service = Assert.Single(installer.Installers.OfType<ServiceInstaller>());
            Assert.Equal(new srvcQVSImages().ServiceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, Assert.Single(installer.Installers.OfType<ServiceProcessInstaller>()).Account);
        }

        [Fact]
        public void PauseHoldsTheSchedulerUntilContinue()
        {
            using (WebSource web = new WebSource())
            {
                Data.Reset();
                Data.WriteConfig(false, Data.Job("Radar", web.Url("Radar.png"), 1, 0));
                TestService service = new TestService();
                // The time is taken before OnStart, so the 66 s wait below is measured from no
                // later than the worker's first tick, a 6 s margin over its 60 s period.
                DateTime started = DateTime.Now;
                service.RunOnStart();
                Assert.True(Data.WaitFor(() => web.Requests == 1, 10));

                service.RunOnPause();
                // The worker's next tick is due 60 s after its first.
                Thread.Sleep(started.AddSeconds(66) - DateTime.Now);
                // A single request after the due tick shows the pause held, and after Continue a
                // second request must arrive within 10 s.
                Assert.Equal(1, web.Requests);

                service.RunOnContinue();
                Assert.True(Data.WaitFor(() => web.Requests == 2, 10));
                service.EndWorker(service.Worker);
            }
        }
    }
}
