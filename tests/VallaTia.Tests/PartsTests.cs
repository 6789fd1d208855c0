/*
 * Checks the logger, the web settings and the service installer against the real folders they use
 * beside the test's bin folder. The logger test clears its own log file first. The web settings
 * test deletes web.xml and then builds it through Start and Update. The installer test writes
 * init.xml twice and builds a new ProjectInstaller after each write.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml;
using BELVEVEX.Service;
using BELVEVEX.Utility;
using BELVEVEX.Web;
using Xunit;

namespace VallaTia.Tests
{
    // The parts read and write ..\log and ..\data\config beside the test's bin folder, as beside the service's.
    public class PartsTests
    {
        private static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data", "config");

        [Fact]
        public void LoggerAppendsTheFormattedMessageAndNeverThrows()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "log", "Test_Logger.log");
            // Deleting the log first means only lines written by this run can satisfy the final
            // Contains.
            File.Delete(log);
            LogManager.GetLogger("Test_Logger").Error("Start process {0} error.", "web");
            // "{1}" with one argument makes String.Format throw FormatException inside Error,
            // which swallows it, so nothing is written and the test goes on.
            LogManager.GetLogger("Test_Logger").Error("{1}", "a bad format");
            Assert.Contains("ERROR Start process web error.", File.ReadAllText(log));
        }

        [Fact]
        public void WebConfigStoresSettingsAndRefusesABadPort()
        {
            string webXml = Path.Combine(Config, "web.xml");
            Directory.CreateDirectory(Config);
            // With no web.xml, Start begins from an empty <config> root.
            File.Delete(webXml);
            string error = string.Empty;
            WebConfig.Start();
            Assert.True(WebConfig.Update(WebConfig.IDCLANGUAGE, "en", string.Empty, ref error));
            Assert.True(WebConfig.Update(WebConfig.IDCAGENT, "agent1", string.Empty, ref error));
            // Starting again reloads the file saved by the earlier Updates, so the last assertion
            // only passes if those values reached disk.
            WebConfig.Start();
            Assert.True(WebConfig.Update(WebConfig.IDCPORT, "8080", string.Empty, ref error));
            foreach (string port in new[] { "80a", "70000" })
            {
                // Both ports are refused and each error message must name the rejected value.
                Assert.False(WebConfig.Update(WebConfig.IDCPORT, port, string.Empty, ref error));
                Assert.Contains(port, error);
            }
            XmlDocument document = new XmlDocument();
            document.Load(webXml);
            // Elements keep the order they were first appended, and the refused ports leave 8080
            // in place, giving "en agent1 8080".
            Assert.Equal("en agent1 8080", string.Join(" ", document.DocumentElement.ChildNodes.Cast<XmlNode>().Select(node => node.InnerText)));
        }

        [Fact]
        public void InstallerNamesTheServiceFromInitXml()
        {
            Directory.CreateDirectory(Config);
            File.WriteAllText(Path.Combine(Config, "init.xml"), "<config><version>2.1</version><service>TestCPS</service></config>");
            // A new installer is built after each write of init.xml, because its name and
            // description are expected to follow that file's version and service values.
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("TestCPS", installer.ServiceName);
            Assert.Equal("Customer Programming Software service TestCPS, version 2.1.", installer.Description);

            // With an empty version, the test expects the default name WebCPSService and a warning
            // description in place of the service from the file.
            File.WriteAllText(Path.Combine(Config, "init.xml"), "<config><version></version><service>TestCPS</service></config>");
            installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("WebCPSService", installer.ServiceName);
            Assert.Equal("CPS was installed with issues, please uninstall this version.", installer.Description);
        }
    }
}
