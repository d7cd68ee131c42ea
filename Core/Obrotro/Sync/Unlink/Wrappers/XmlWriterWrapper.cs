/*
 * Writes an indented XML file through one XmlWriter. Open creates the file and writes the XML
 * declaration, the element methods append to it, and each of them throws ArgumentException if
 * called before Open. Close finishes the document, closes the file and drops the writer.
 */
using System;
using System.Xml;
using Obrotro.Sync.Unlink.Interfaces;

namespace Obrotro.Sync.Unlink.Wrappers
{
    internal class XmlWriterWrapper : IXmlWriter
    {
        private XmlWriter _xmlWriter;

        public void Open(string fileName)
        {
            var settings = new XmlWriterSettings
            {
                Indent = true
            };

            _xmlWriter = XmlWriter.Create(fileName, settings);
            _xmlWriter.WriteStartDocument();

        }

        public void StartElement(string element)
        {
            if (_xmlWriter == null)
            {
                throw new ArgumentException("Document has not been created");
            }

            _xmlWriter.WriteStartElement(element);
        }

        public void WriteElement(string element, string data)
        {
            if (_xmlWriter == null)
            {
                throw new ArgumentException("Document has not been created");
            }

            // Writes a complete element with its text in one call, so it needs no EndElement,
            // unlike StartElement.
            _xmlWriter.WriteElementString(element, data);
        }

        public void EndElement()
        {
            if (_xmlWriter == null)
            {
                throw new ArgumentException("Document has not been created");
            }

            _xmlWriter.WriteEndElement();
        }

        public void Close()
        {
            // WriteEndDocument closes any elements still open; the null checks make Close do
            // nothing when Open was never called or Close already ran.
            _xmlWriter?.WriteEndDocument();
            _xmlWriter?.Close();
            _xmlWriter = null;
        }

    }
}
