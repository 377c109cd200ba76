// Stand-in for Mvp.Xml (not served by NuGet): only the members that CodeGenUtils.Methods calls.
// The transform hands the work to System.Xml.Xsl.XslCompiledTransform.
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Mvp.Xml.Common.Xsl
{
    public class MvpXslTransform
    {
        private readonly XslCompiledTransform transform;

        public MvpXslTransform(bool enableDebug)
        {
            transform = new XslCompiledTransform(enableDebug);
        }

        public void Load(string stylesheetUri)
        {
            transform.Load(Path.GetFullPath(stylesheetUri));
        }

        public void Transform(XmlInput input, XsltArgumentList arguments, XmlOutput output)
        {
            // Mvp.Xml's class adds EXSLT functions for a stylesheet to call; this stub does not,
            // so a stylesheet calling them fails.
            transform.Transform(input.Reader, arguments, output.Writer);
        }
    }

    public class XmlInput
    {
        public XmlInput(XmlReader reader)
        {
            Reader = reader;
        }

        internal XmlReader Reader { get; }
    }

    public class XmlOutput
    {
        public XmlOutput(TextWriter writer)
        {
            Writer = writer;
        }

        internal TextWriter Writer { get; }
    }
}
