/*
 * Registers the service for installation, set to run under LocalSystem and to start automatically.
 * Its name and description come from the service and version nodes of init.xml. If either node is
 * empty, or the file or a node cannot be read (a missing node makes InnerText throw, which the
 * catch handles), a fixed name and a warning description are used instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Xml;

namespace BELVEVEX.Service
{
    /// <summary>
    /// Provides the necessary code to make the program a Windows Service
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;

        private ServiceProcessInstaller BELVEVEXServiceProcessInstaller;
        private ServiceInstaller BELVEVEXServiceInstaller;

        /// <summary>
        /// Built the same way as the base-directory path in the service class, with one trailing
        /// separator before the relative config path is appended.
        /// </summary>
        private static readonly String assemblyPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
        private static readonly String configXml = assemblyPath + @"..\data\config\init.xml";
        private static readonly String XPath4Service = "./config/service";
        private static readonly String XPath4Version = "./config/version";

        /// <summary>
        /// Releases all resources used by this service
        /// </summary>
        /// <param name="disposing"><code>true</code>
        /// if managed resources should be disposed; otherwise, <code>false</code></param>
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
            // BELVEVEXServiceProcessInstaller
            // 
            this.BELVEVEXServiceProcessInstaller = new ServiceProcessInstaller();
            this.BELVEVEXServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            BELVEVEXServiceProcessInstaller.Password = null;
            BELVEVEXServiceProcessInstaller.Username = null;
            this.BELVEVEXServiceInstaller = new ServiceInstaller();
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(configXml);
                XmlNode versionNode = document.SelectSingleNode(XPath4Version);
                XmlNode serviceNode = document.SelectSingleNode(XPath4Service);
                if (String.IsNullOrEmpty(versionNode.InnerText) || String.IsNullOrEmpty(serviceNode.InnerText))
                {
                    this.BELVEVEXServiceInstaller.ServiceName = "WebCPSService";
                    this.BELVEVEXServiceInstaller.Description = "CPS was installed with issues, please uninstall this version.";
                }
                else
                {
                    this.BELVEVEXServiceInstaller.ServiceName = serviceNode.InnerText;
                    this.BELVEVEXServiceInstaller.Description = String.Format("Customer Programming Software service {0}, version {1}.", serviceNode.InnerText, versionNode.InnerText);
                }
            }
            catch (Exception)
            {
                this.BELVEVEXServiceInstaller.ServiceName = "WebCPSService";
                this.BELVEVEXServiceInstaller.Description = "CPS was installed with issues, please uninstall this version.";
            }
            this.BELVEVEXServiceInstaller.StartType = ServiceStartMode.Automatic;
            //
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] { this.BELVEVEXServiceProcessInstaller, this.BELVEVEXServiceInstaller });
        }

        /// <summary>
        /// Initializes a new instance of the ProjectInstaller class
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
