/*
 * Integration tests copy the built service and the stub program into a fresh temporary install,
 * run it under mono-service, and check processes, files and the GUI_Logger log. Layout builds the
 * folders, Start launches mono-service from bin, and Dispose stops the service, kills any
 * remaining stub and deletes the install. The cases cover startup, a program exiting, stopping,
 * and a missing init.xml.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The service tests kill processes by name across the machine: nothing runs beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallaTia.Tests
{
    // Runs the built service under mono-service on a temporary install laid out as the README says.
    public class ServiceTests : IDisposable
    {
        private static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Both names run the same stub binary, which Layout copies under each name.
        /// </summary>
        private static readonly string[] Programs = { "CpsProcess", "CpsAgent" };
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random install
        /// folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private Process service;

        private string Bin { get { return Path.Combine(dir, "bin"); } }

        /// <summary>
        /// Returns an empty string until the service has written its log, so WaitFor conditions can
        /// poll it safely.
        /// </summary>
        private string Log
        {
            get
            {
                string log = Path.Combine(dir, "log", "GUI_Logger.log");
                return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
            }
        }

        private void Layout(bool withInitXml)
        {
            Directory.CreateDirectory(Bin);
            Directory.CreateDirectory(Path.Combine(dir, "data", "config"));
            File.Copy(Path.Combine(Build, "BELVEVEXService.exe"), Path.Combine(Bin, "BELVEVEXService.exe"));
            foreach (string file in Directory.GetFiles(Path.Combine(Build, "stub")))
            {
                File.Copy(file, Path.Combine(Bin, Path.GetFileName(file)));
            }
            // The agent is a second copy of the stub under another name, so the two programs can
            // be told apart by process name.
            File.Copy(Path.Combine(Bin, "CpsProcess"), Path.Combine(Bin, "CpsAgent"));
            if (withInitXml)
            {
                File.WriteAllText(Path.Combine(dir, "data", "config", "init.xml"),
                    "<config><version>1.0</version><service>WebCPSService</service><process>CpsProcess</process><process>CpsAgent</process></config>");
            }
        }

        private void Start()
        {
            // --no-daemon keeps mono-service in the foreground, so the started process is the one
            // to signal and wait for; MONO_IOMAP lets the service's backslash paths such as ..\log
            // resolve on Unix.
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:../service.lock BELVEVEXService.exe");
            info.WorkingDirectory = Bin;
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            service = Process.Start(info);
        }

        private bool Terminate()
        {
            // kill sends SIGTERM, which asks mono-service to stop the service; the method then
            // waits up to 20 s and returns false on timeout.
            Process.Start("kill", service.Id.ToString()).WaitForExit();
            return service.WaitForExit(20000);
        }

        private static int[] Ids(string name)
        {
            return Process.GetProcessesByName(name).Select(process => process.Id).ToArray();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 200 ms, about 20 s, then asserts once more so a timeout
            // fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition());
        }

        private static bool AllRun(params int[] except)
        {
            // True only when every program name has at least one process whose id is not in
            // except; with no ids given, any running process counts.
            return Programs.All(name => Ids(name).Except(except).Any());
        }

        public void Dispose()
        {
            // A stop that times out falls back to a hard kill, and then any stub left behind is
            // killed so the next test starts clean.
            if (null != service && !service.HasExited && !Terminate())
            {
                service.Kill();
            }
            foreach (string name in Programs)
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    process.Kill();
                }
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StartAppliesInitTxtKillsLeftoversAndLaunchesThePrograms()
        {
            Layout(true);
            // The three lines are language, agent and port; the service is expected to move them
            // into web.xml and then delete init.txt.
            File.WriteAllLines(Path.Combine(dir, "data", "config", "init.txt"), new[] { "en", "agent1", "8080" });
            // This agent runs before the service starts, so the test expects the service to kill
            // it and then start its own agent under a new id.
            Process leftover = Process.Start(Path.Combine(Bin, "CpsAgent"));
            Start();
            WaitFor(() => leftover.HasExited && AllRun(leftover.Id));
            Assert.Contains("<port>8080</port>", File.ReadAllText(Path.Combine(dir, "data", "config", "web.xml")));
            Assert.False(File.Exists(Path.Combine(dir, "data", "config", "init.txt")));
        }

        [Fact]
        public void WatchdogRestartsAllProgramsWhenOneExits()
        {
            Layout(true);
            Start();
            WaitFor(() => AllRun());
            int[] first = Programs.SelectMany(Ids).ToArray();
            // Killing one agent should make the service restart both programs, so AllRun(first)
            // waits until both names have processes outside the first ids.
            Process.GetProcessById(Ids("CpsAgent")[0]).Kill();
            WaitFor(() => AllRun(first));
            Assert.Contains("CpsAgent exit!", Log);
            Assert.Contains("Restart processes [CpsProcess] [1]", Log);
        }

        [Fact]
        public void StopKillsTheProgramsAndCleansLogsAndTrash()
        {
            Layout(true);
            // Every file here is expected to be gone after stop, while keep.cgi in the same
            // cgi-bin folder must survive.
            string[] trash = { @"bin/htdocs/tmp/job/file.bin", "bin/service.log", "bin/htdocs/cgi-bin/session.dat", "data/tmp/upload.bin", "log/other.log" };
            foreach (string file in trash.Concat(new[] { "bin/htdocs/cgi-bin/keep.cgi" }))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
                File.WriteAllText(Path.Combine(dir, file), string.Empty);
            }
            Directory.CreateDirectory(Path.Combine(dir, "data", "user", "short"));
            Directory.CreateDirectory(Path.Combine(dir, "data", "user", "long"));
            // The two-line user config is expected to be deleted and the four-line one kept.
            File.WriteAllLines(Path.Combine(dir, "data", "user", "short", "config.xml"), new[] { "<config>", "</config>" });
            File.WriteAllLines(Path.Combine(dir, "data", "user", "long", "config.xml"), new[] { "<config>", "<a/>", "<b/>", "</config>" });
            Start();
            WaitFor(() => AllRun());

            // Stopping must finish within 20 s and leave no stub process running.
            Assert.True(Terminate());
            Assert.False(Programs.SelectMany(Ids).Any());
            Assert.False(Directory.Exists(Path.Combine(dir, "bin", "htdocs", "tmp")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "data", "tmp")));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "log"), "*.log"));
            Assert.Empty(Directory.GetFiles(Bin, "*.log"));
            Assert.Equal(new[] { "keep.cgi" }, Directory.GetFiles(Path.Combine(dir, "bin", "htdocs", "cgi-bin")).Select(Path.GetFileName));
            Assert.False(File.Exists(Path.Combine(dir, "data", "user", "short", "config.xml")));
            Assert.True(File.Exists(Path.Combine(dir, "data", "user", "long", "config.xml")));
        }

        [Fact]
        public void WithoutInitXmlTheServiceLogsTheErrorAndKeepsRunning()
        {
            Layout(false);
            Start();
            WaitFor(() => Log.Contains("Init service error"));
            // After the error is logged, the service must still be running one second later.
            Assert.False(service.WaitForExit(1000));
        }
    }
}
