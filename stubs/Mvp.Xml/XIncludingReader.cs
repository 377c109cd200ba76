// Stand-in for Mvp.Xml's XInclude reader (not served by NuGet): each xi:include element is replaced
// by the document that its href names, or by that file's text where parse="text". An href is taken
// relative to the folder of the file that holds it.
using System.IO;
using System.Xml;

namespace Mvp.Xml.XInclude
{
    public class XIncludingReader : XmlTextReader
    {
        private const string XIncludeNamespace = "http://www.w3.org/2001/XInclude";

        public XIncludingReader(TextReader reader)
            : base(new StringReader(Resolve(reader, BaseFolder(reader)).OuterXml))
        {
        }

        private static string BaseFolder(TextReader reader)
        {
            var file = (reader as StreamReader)?.BaseStream as FileStream;
            return file == null ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(file.Name);
        }

        private static XmlDocument Resolve(TextReader reader, string folder)
        {
            var document = new XmlDocument { XmlResolver = null };
            document.Load(reader);
            var includes = document.GetElementsByTagName("include", XIncludeNamespace);
            // The live node list shrinks as each include is replaced.
            while (includes.Count > 0)
            {
                var include = (XmlElement)includes[0];
                string href = Path.Combine(folder, include.GetAttribute("href"));
                XmlNode replacement;
                if (include.GetAttribute("parse") == "text")
                {
                    replacement = document.CreateTextNode(File.ReadAllText(href));
                }
                else
                {
                    using (var included = new StreamReader(href))
                        replacement = document.ImportNode(Resolve(included, Path.GetDirectoryName(href)).DocumentElement, true);
                }
                include.ParentNode.ReplaceChild(replacement, include);
            }
            return document;
        }
    }
}
