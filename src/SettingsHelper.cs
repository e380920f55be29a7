/*
 * Keeps name/value settings read from an XML file in the manager's ProgramData folder, where each
 * setting is a name element with a setting attribute and a value child under one root.
 * LoadSettings fills the collection and GetSetting reads from it. SetSetting changes one entry and
 * then rewrites the whole file with Writexml, in the same layout that Readxml reads back.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Xml;

namespace StoreLiveQuickInstaller
{
    class SettingsHelper
    {

        NameValueCollection m_Settings = new NameValueCollection();

        /// <summary>
        /// When the file is missing or cannot be parsed, the previous collection, empty at first,
        /// is kept and no error escapes.
        /// </summary>
        public void LoadSettings()
        {
            try
            {
                if (System.IO.File.Exists(@"C:\ProgramData\StoreLIVE!\StoreLive! Manager\PosBeUpdateSettings.xml"))
                {
                    //if a filename and extension is found then check the file. 
                    m_Settings = Readxml(@"C:\ProgramData\StoreLIVE!\StoreLive! Manager\PosBeUpdateSettings.xml");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Scans keys by position and returns the value of the last match, or an empty string when
        /// the name is absent.
        /// </summary>
        public string GetSetting(string settingname)
        {
            string value = string.Empty;
            for (int Index = 0; Index < m_Settings.Count; Index++)
            {
                if (m_Settings.GetKey(Index).ToString() == settingname)
                {
                    value = m_Settings.Get(Index);
                }
            }
            return value;
        }

        /// <summary>
        /// Set replaces any existing value or adds the key. The file is rewritten with all current
        /// settings under the root "updatesettings".
        /// </summary>
        public void SetSetting(string settingname, string settingvalue)
        {
            m_Settings.Set(settingname, settingvalue);
            Writexml(m_Settings, @"C:\ProgramData\StoreLIVE!\StoreLive! Manager\PosBeUpdateSettings.xml", "updatesettings");
        }

        /// <summary>
        /// Expects the layout Writexml writes, XML declaration included: the two reads skip the
        /// declaration and the root start tag.
        /// </summary>
        public NameValueCollection Readxml(string XMLFileName)
        {
            NameValueCollection settings = new NameValueCollection();

            using XmlTextReader reader = new XmlTextReader(XMLFileName);
            reader.XmlResolver = null;
            reader.WhitespaceHandling = WhitespaceHandling.None;
            reader.Read();//skip root node!
            reader.Read();//skip startelement node!
           
            while (!reader.EOF)
            {
                // Moves onto the next name element. The end tag of the root makes IsStartElement
                // false, which ends the loop.
                reader.Read();
                if (!reader.IsStartElement())
                    break;

                string settingName = reader.GetAttribute("setting");
                reader.Read();
               
                // Reads the text of value and moves past its end tag, so the next read reaches the
                // following name element.
                string settingValue = reader.ReadElementString("value");
                settings.Add(settingName, settingValue);
            }
            

            reader.Close();
            return settings;
        }

        public void Writexml(NameValueCollection Settings, string XMLFileName, string startElement)
        {
            if (Settings != null)
            {
                if (Settings.Keys != null)
                {
                    XmlTextWriter myWriter = new XmlTextWriter(XMLFileName, Encoding.UTF8);

                    myWriter.Formatting = Formatting.Indented;
                    myWriter.WriteStartDocument();

                    myWriter.WriteStartElement(startElement);
                    for (int Index = 0; Index <= Settings.Count - 1; Index++)
                    {
                        myWriter.WriteStartElement("name");
                        myWriter.WriteAttributeString("setting", Settings.Keys[Index].ToString());
                        myWriter.WriteStartElement("value");
                        myWriter.WriteValue(Settings[Index].ToString());
                        myWriter.WriteEndElement();
                        myWriter.WriteEndElement();
                    }
                    // Closes the root element opened with startElement.
                    myWriter.WriteFullEndElement(); // close setting tag
                    myWriter.Close();
                }
            }
        }
    }
}
