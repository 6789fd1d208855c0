/*
 * Keeps the web settings as child elements of a <config> root in an XML file under ..\data\config
 * beside the bin folder. Start loads that file into one shared static document, or begins an
 * unsaved <config> root in memory when the file is missing. Update changes or adds one element and
 * saves the whole document each time. Update needs Start to have run first, because the document
 * the class starts with has no root element.
 */
using System;
using System.IO;
using System.Xml;

namespace BELVEVEX.Web
{
    /// <summary>
    /// Settings of the web part, one element a setting under &lt;config&gt; in ..\data\config\web.xml.
    /// </summary>
    public class WebConfig
    {
        public const String IDCLANGUAGE = "language";
        public const String IDCAGENT = "agent";
        public const String IDCPORT = "port";

        private static readonly String configXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\data\config\web.xml");
        private static XmlDocument xmlConfigDoc = new XmlDocument();

        public static void Start()
        {
            xmlConfigDoc = new XmlDocument();
            if (File.Exists(configXml))
            {
                xmlConfigDoc.Load(configXml);
            }
            else
            {
                xmlConfigDoc.AppendChild(xmlConfigDoc.CreateElement("config"));
            }
        }

        // English is the only language of the messages; an empty language means it.
        public static bool Update(String id, String value, String language, ref String error)
        {
            int port;
            // A port value must parse as an int in 1 to 65535, so "8080" passes while "80a" fails
            // parsing and "70000" fails the range; nothing is saved on refusal.
            if (id == IDCPORT && !(int.TryParse(value, out port) && port >= 1 && port <= 65535))
            {
                error = String.Format("The port {0} is not a whole number from 1 to 65535.", value);
                return false;
            }
            // The id is used as an XPath child name, so each setting is a single element directly
            // under the root.
            XmlNode node = xmlConfigDoc.DocumentElement.SelectSingleNode(id);
            if (null == node)
            {
                node = xmlConfigDoc.DocumentElement.AppendChild(xmlConfigDoc.CreateElement(id));
            }
            node.InnerText = value;
            xmlConfigDoc.Save(configXml);
            return true;
        }
    }
}
