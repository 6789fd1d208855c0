/*
 * Runs as a Windows service that starts the executables listed under config/process in init.xml
 * and keeps them running as a group. On start, it first applies a one-time init.txt into
 * WebConfig, then loads the XML, kills any running processes with the configured names, and
 * launches each one with an Exited handler. When a tracked child exits, LaunchAgain kills the
 * whole set and relaunches all of them after a pause, up to a fixed restart limit. On stop, it
 * kills the tracked children without triggering restarts and deletes temporary files, log files
 * and near-empty per-user config files.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Xml;
using BELVEVEX.Utility;
using BELVEVEX.Web;

namespace BELVEVEX.Service
{
    /// <summary>
    /// Service to support other processes.
    /// </summary>
    class BELVEVEXService : ServiceBase
    {
        private IContainer components = null;

        /// <summary>
        /// Base directory of the executable, trimmed and given exactly one trailing separator so
        /// the relative paths below can be appended directly; segments starting with ..\ resolve to
        /// the folder above it.
        /// </summary>
        private static readonly String assemblyPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        private static readonly String configXml = assemblyPath + @"..\data\config\init.xml";
        private static readonly String configTxt = assemblyPath + @"..\data\config\init.txt";
        private static readonly String PathUser = assemblyPath + @"..\data\user";
        private static readonly String PathLog = assemblyPath + @"..\log";
        private static readonly String PathDownload = assemblyPath + @"htdocs\tmp";
        private static readonly String PathUpload = assemblyPath + @"..\data\tmp";
        private static readonly String PathCGI = assemblyPath + @"htdocs\cgi-bin";
        private static readonly String CurrentLanguage = string.Empty;


        private static readonly String XPath4Process = "./config/process";

        /// <summary>
        /// Processes started by Launch that still belong to the running set; LaunchAgain reads and
        /// clears it under LOCK, and OnStop kills and clears it.
        /// </summary>
        private static ArrayList processList = new ArrayList();
        /// <summary>
        /// Loaded in OnStart and read again by KillExist and LaunchAgain, so both depend on OnStart
        /// having loaded it first.
        /// </summary>
        private static XmlDocument xmlConfigDoc = new XmlDocument();
        /// <summary>
        /// Counts restarts over the whole service lifetime and is never reset, so after
        /// maxLaunchCount restarts any further exit is only logged.
        /// </summary>
        private static int launchCount = 0;
        private static readonly int maxLaunchCount = 10;

        /// <summary>
        /// Serializes LaunchAgain, since the Exited events of several children can be raised on
        /// different threads at the same time.
        /// </summary>
        private static object LOCK = new object();

        public BELVEVEXService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Consumes init.txt once. Its first three lines, where present, are written as the
        /// language, agent and port settings, and missing lines are skipped. The file is then
        /// deleted so the settings are not applied again on the next start.
        /// </summary>
        private static void ProcessInitTxt()
        {
            if (File.Exists(configTxt))
            {
                WebConfig.Start();
                String[] lines = File.ReadAllLines(configTxt);
                String strError = string.Empty;
                if (lines.Length > 0)
                {
                    WebConfig.Update(WebConfig.IDCLANGUAGE, lines[0], CurrentLanguage, ref strError);
                }
                if (lines.Length > 1)
                {
                    WebConfig.Update(WebConfig.IDCAGENT, lines[1], CurrentLanguage, ref strError);
                }
                if (lines.Length > 2)
                {
                    WebConfig.Update(WebConfig.IDCPORT, lines[2], CurrentLanguage, ref strError);
                }
                File.Delete(configTxt);
            }
        }

        /// <summary>
        /// Starts one executable without a window and tracks it. Only a process whose start
        /// succeeded is added to processList, so a failed start is logged and never leads to a
        /// restart.
        /// </summary>
        private static void Launch(string process)
        {
            ProcessStartInfo procInfo = new ProcessStartInfo();
            procInfo.FileName = process;
            procInfo.CreateNoWindow = true;
            Process proc = new Process();
            proc.StartInfo = procInfo;
            // Exited is raised only when EnableRaisingEvents is set, which is what lets
            // LaunchAgain react when a child ends.
            proc.EnableRaisingEvents = true;
            proc.Exited += new EventHandler(LaunchAgain);
            try
            {
                if (false == proc.Start())
                {
                    LogManager.GetLogger("GUI_Logger").Error("Start process {0} error.", process);
                }
                else
                {
                    processList.Add(proc);
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("GUI_Logger").Error("Start process {0} error {1}.", process, ex.ToString());
            }
        }

        /// <summary>
        /// Handles the exit of any tracked child by restarting the whole set. The membership check
        /// lets only the first exit count: the list is then cleared and every remaining handler
        /// detached before KillExist ends the others, so their exits do not come back here.
        /// </summary>
        private static void LaunchAgain(object o, EventArgs args)
        {
            try
            {
                lock (LOCK)
                {
                    Process proc = o as Process;
                    LogManager.GetLogger("GUI_Logger").Error("The process {0} exit!.", proc.StartInfo.FileName);

                    bool launched = false;
                    foreach (Process item in processList)
                    {
                        if (item == proc)
                        {
                            launched = true;
                            break;
                        }
                    }
                    if (!launched)
                    {
                        return;
                    }
                    foreach (Process item in processList)
                    {
                        item.Exited -= new EventHandler(LaunchAgain);
                    }
                    processList.Clear();
                    KillExist();
                    // Post-increment: exits seen while the count is 0 through 9 restart the set,
                    // so ten restarts are allowed; on the eleventh exit the count is 10 and
                    // restarting stops.
                    if (launchCount++ >= maxLaunchCount)
                    {
                        LogManager.GetLogger("GUI_Logger").Error("Exceed max restart count.Can not restart again!!!");
                        return;
                    }
                    // Waits five seconds after killing the old set, then relaunches from the same
                    // config/process entries that OnStart used.
                    System.Threading.Thread.Sleep(5000);
                    XmlNodeList processNodes = xmlConfigDoc.SelectNodes(XPath4Process);
                    foreach (XmlNode node in processNodes)
                    {
                        LogManager.GetLogger("GUI_Logger").Error("Restart processes [{0}] [{1}]", node.InnerText, launchCount);
                        Launch(assemblyPath + node.InnerText);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("GUI_Logger").Error("Restart process error {0}.", ex.ToString());
            }
        }

        /// <summary>
        /// Kills every running process whose name matches a configured executable, whether or not
        /// this service started it. Names are compared case-insensitively and without the
        /// extension; for example, an entry bin\Agent.exe matches a process named agent. A failed
        /// kill is logged and the loop continues.
        /// </summary>
        protected static void KillExist()
        {
            Process[] processes = Process.GetProcesses();
            XmlNodeList processNodes = xmlConfigDoc.SelectNodes(XPath4Process);
            if (null != processes && null != processNodes)
            {
                String processName;
                foreach (XmlNode node in processNodes)
                {
                    processName = Path.GetFileNameWithoutExtension(node.InnerText).ToLower();
                    foreach (Process process in processes)
                    {
                        if (process.ProcessName.ToLower() == processName)
                        {
                            try
                            {
                                process.Kill();
                                LogManager.GetLogger("GUI_Logger").Error("Kill processes [{0}]", process.ProcessName);
                            }
                            catch (Exception ex)
                            {
                                LogManager.GetLogger("GUI_Logger").Error("Failed to kill processes [{0}]\n{1}", process.ProcessName, ex.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here. init.txt is applied first, and the XML must be loaded before
        /// KillExist can read names from it. Leftover instances are killed before launching so
        /// duplicates do not run. Any exception is logged and skips the remaining steps, so an
        /// unreadable init.xml means nothing is launched.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                ProcessInitTxt();
                xmlConfigDoc.Load(configXml);
                XmlNodeList processNodes = xmlConfigDoc.SelectNodes(XPath4Process);
                KillExist();
                foreach (XmlNode node in processNodes)
                {
                    Launch(assemblyPath + node.InnerText);
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("GUI_Logger").Error("Init service error {0}.", ex.ToString());
            }
        }

        protected override void OnStop()
        {
            foreach (Process item in processList)
            {
                if (false == item.HasExited)
                {
                    // Detaching the handler before Kill keeps this deliberate stop from being
                    // treated as an exit that restarts the set.
                    item.Exited -= new EventHandler(LaunchAgain);
                    try
                    {
                        item.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            processList.Clear();
            CleanLogAndTrashData();
        }

        // Clean log and trash data.
        protected static void CleanLogAndTrashData()
        {
            // Each delete below catches its own failure, so one locked or missing item does not
            // stop the rest of the cleanup.
            if (Directory.Exists(PathDownload))
            {
                // Only the files directly inside each immediate subfolder are deleted before that
                // subfolder is removed. Directory.Delete without recursion fails on a folder that
                // still holds anything, and that failure is ignored, as is any failure of the
                // final removal of PathDownload.
                String[] dirs = Directory.GetDirectories(PathDownload);
                foreach (String dir in dirs)
                {
                    String[] files = Directory.GetFiles(dir);
                    if (null != files)
                    {
                        foreach (String file in files)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch { }
                        }
                    }
                    try
                    {
                        Directory.Delete(dir);
                    }
                    catch { }
                }
                try
                {
                    Directory.Delete(PathDownload);
                }
                catch { }
            }
            // Only files directly in the upload folder are removed; its subfolders and the folder
            // itself stay.
            if (Directory.Exists(PathUpload))
            {
                String[] files = Directory.GetFiles(PathUpload);
                if (null != files)
                {
                    foreach (String file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }
                    }
                }
            }
            if (Directory.Exists(PathLog))
            {
                String[] files = Directory.GetFiles(PathLog, "*.log");
                if (null != files)
                {
                    foreach (String file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }
                    }
                }
            }
            // Also removes *.log files written next to the executable, not only those in the log
            // folder.
            if (Directory.Exists(assemblyPath))
            {
                String[] files = Directory.GetFiles(assemblyPath, "*.log");
                if (null != files)
                {
                    foreach (String file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }
                    }
                }
            }
            if (Directory.Exists(PathCGI))
            {
                String[] files = Directory.GetFiles(PathCGI, "*.dat");
                if (null != files)
                {
                    foreach (String file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }
                    }
                }
            }
            // Deletes a user's config.xml when it has fewer than four lines, so a file of three
            // lines is deleted while one of four is kept; user folders without that file are
            // skipped.
            if (Directory.Exists(PathUser))
            {
                String[] dirs = Directory.GetDirectories(PathUser);
                foreach (string dir in dirs)
                {
                    string fileName = dir + Path.DirectorySeparatorChar + "config.xml";
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            StreamReader streamReader = new StreamReader(fileName);
                            int lineCount = 0;
                            while (null != streamReader.ReadLine())
                            {
                                lineCount++;
                            }
                            streamReader.Close();
                            if (lineCount < 4)
                            {
                                File.Delete(fileName);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// The main entry point for the process
        /// </summary>
        public static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            { 
                new BELVEVEXService() 
            };
            // Blocks while the service control manager drives OnStart and OnStop.
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Releases all resources used by this service
        /// </summary>
        /// <param name="disposing"><code>true</code> if managed resources should be disposed; otherwise, <code>false</code></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for ServiceInstaller implementation
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // BELVEVEXService
            // 
            this.ServiceName = "WebCPSService";
        }
    }
}
