/*
 * Serializes nested lists and dictionaries to XML text under a perlData root. The constructor
 * opens the root element, AddArrayRef and AddHashRef append nested elements at the writer's
 * current position, and GetResult ends the document, closes the writer and returns the text, so it
 * must come last and only once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace torvovio.Hg
{
    sealed class PerlFormatter
    {
        StringBuilder m_perlData;
        XmlWriter m_xmlWriter;

        public PerlFormatter()
        {
            var settings = new XmlWriterSettings
            {
                Indent = true,  
                OmitXmlDeclaration =true,
                Encoding = Encoding.UTF8
            };
            
            m_perlData = new StringBuilder();
            m_xmlWriter = XmlWriter.Create(m_perlData,settings);
            m_xmlWriter.WriteStartDocument();
            m_xmlWriter.WriteStartElement("perlData");

        }

        public void AddArrayRef<T>(ICollection<T>list, Action<T> action)
        {
            int key=0;
            m_xmlWriter.WriteStartElement("arrayref");
            foreach (T value in list)
            {
                m_xmlWriter.WriteStartElement("item");
                // Keys count from zero in list order, so the third element gets key="2"; the
                // action writes that element's own content inside the item.
                m_xmlWriter.WriteAttributeString("key",key++.ToString());
                action(value);
                m_xmlWriter.WriteEndElement();
            }
            m_xmlWriter.WriteEndElement();
        }

        public void AddHashRef<TKey, TValue>(IDictionary<TKey, TValue> dict)
        {
            m_xmlWriter.WriteStartElement("hashref");
            foreach (KeyValuePair<TKey, TValue> k in dict)
            {
                m_xmlWriter.WriteStartElement("item");
                m_xmlWriter.WriteAttributeString("key", k.Key.ToString());
                // Each value is written as escaped element text from its ToString result, so hash
                // values end up as flat strings.
                m_xmlWriter.WriteString(k.Value.ToString());
                m_xmlWriter.WriteEndElement();
            }
            m_xmlWriter.WriteEndElement();
        }

        public string GetResult()
        {
            m_xmlWriter.WriteEndDocument();
            m_xmlWriter.Close();

            return m_perlData.ToString();
        }
    }
}
