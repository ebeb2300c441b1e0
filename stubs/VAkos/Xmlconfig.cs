// Stand-in for the outside VAkos XML settings library, which no package registry serves: the
// settings live in one XML file, each name one element nested under its parent.
using System.IO;
using System.Xml;

namespace VAkos
{
    public class Xmlconfig
    {
        // Settings files are read and written from several threads of one process.
        private static readonly object sync = new object();
        private XmlDocument doc = new XmlDocument();

        public Xmlconfig(string path, bool create)
        {
            lock (sync)
            {
                if (File.Exists(path))
                    doc.Load(path);
                else
                    doc.AppendChild(doc.CreateElement("Settings"));
            }
            Settings = new ConfigSetting(doc.DocumentElement);
        }

        public ConfigSetting Settings { get; private set; }

        public void Save(string path)
        {
            lock (sync)
            {
                doc.Save(path);
            }
        }
    }

    public class ConfigSetting
    {
        private XmlElement element;

        public ConfigSetting(XmlElement element)
        {
            this.element = element;
        }

        public ConfigSetting this[string name]
        {
            get
            {
                XmlElement child = element[name] ?? (XmlElement)element.AppendChild(element.OwnerDocument.CreateElement(name));
                return new ConfigSetting(child);
            }
        }

        public string Value
        {
            get
            {
                string text = "";
                foreach (XmlNode node in element.ChildNodes)
                    if (node is XmlText)
                        text += node.Value;
                return text;
            }
            set
            {
                foreach (XmlNode node in element.SelectNodes("text()"))
                    element.RemoveChild(node);
                element.PrependChild(element.OwnerDocument.CreateTextNode(value));
            }
        }

        public int intValue
        {
            get { return int.Parse(Value); }
        }

        public bool boolValue
        {
            get { return bool.Parse(Value); }
        }
    }
}
