// Stand-in for AltovaXML, a COM server that can't be had here: only the members that
// CodeGenUtils.Methods calls. The query runs in Saxon-HE (Debian's libsaxonhe-java).
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Altova.AltovaXML
{
    public class ApplicationClass
    {
        public IXQuery XQuery { get; } = new SaxonQuery();
    }

    public interface IXQuery
    {
        string InputXMLFileName { get; set; }
        string XQueryFileName { get; set; }
        bool OutputOmitXMLDeclaration { get; set; }
        string OutputMethod { get; set; }
        void AddExternalVariable(string name, string value);
        string ExecuteAndGetResultAsString();
    }

    internal class SaxonQuery : IXQuery
    {
        private const string SaxonJar = "/usr/share/java/Saxon-HE.jar";
        private readonly List<string> variables = new List<string>();

        public string InputXMLFileName { get; set; }
        public string XQueryFileName { get; set; }
        public bool OutputOmitXMLDeclaration { get; set; }
        public string OutputMethod { get; set; } = "xml";

        public void AddExternalVariable(string name, string value)
        {
            variables.Add(Quote(name + "=" + value));
        }

        public string ExecuteAndGetResultAsString()
        {
            // File names come in Windows form; Saxon takes this machine's form.
            string arguments = string.Format("-cp {0} net.sf.saxon.Query {1} {2} {3} {4} {5}",
                SaxonJar,
                Quote("-s:" + InputXMLFileName.Replace('\\', '/')),
                Quote("-q:" + XQueryFileName.Replace('\\', '/')),
                Quote("!method=" + OutputMethod),
                Quote("!omit-xml-declaration=" + (OutputOmitXMLDeclaration ? "yes" : "no")),
                string.Join(" ", variables));
            var start = new ProcessStartInfo("java", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var saxon = Process.Start(start))
            {
                var error = saxon.StandardError.ReadToEndAsync();
                string output = saxon.StandardOutput.ReadToEnd();
                saxon.WaitForExit();
                if (saxon.ExitCode != 0)
                    throw new InvalidOperationException(error.Result.Trim());
                return output;
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
