/*
 * Writes one XML file in order: Open, nested start and end elements with text elements, Close.
 */
namespace Obrotro.Sync.Unlink.Interfaces
{
    internal interface IXmlWriter
    {
        void Open(string fileName);

        void StartElement(string element);

        void WriteElement(string element, string data);

        void EndElement();

        void Close();
    }
}
