/*
 * Copies an XML element's attributes into a name-to-value dictionary keyed by local name, ignoring
 * namespaces; repeated reads overwrite same-named entries and keep the rest.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Alvotia.EasySocket.Common
{
    public class XmlConfig
    {
        public Dictionary<string, string> Attrs = new Dictionary<string, string>();

        public XmlConfig()
        { }

        public XmlConfig(XElement element)
        {
            ReadAttrs(element);
        }

        private void ReadAttrs(XElement element)
        {
            foreach (var attr in element.Attributes())
            {
                this.Attrs[attr.Name.LocalName] = attr.Value;
            }
        }

        public virtual void Read(XElement element)
        {
            ReadAttrs(element);
        }

        public string this[string name]
        {
            get
            {
                // A missing name throws KeyNotFoundException.
                return this.Attrs[name];
            }
        }
    }
}
