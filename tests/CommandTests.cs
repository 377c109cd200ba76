/*
 * Drives the add-in's seven Code Generation commands through the Visual Studio host, with one test
 * for the menu and one for each command, each on a TestProject that is disposed at its end. A test
 * writes files through the project's indexer and runs a command on one file through project.Run.
 * It then checks the text the command generated and which items are nested under the selected
 * file, and some tests check that Boxes stays empty. Two tests run a command twice to check that a
 * rerun replaces its earlier result rather than adding to it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using EnvDTE;
using VisualStudio;
using Xunit;

namespace CodeGenUtils.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Text output with one line per order element: id 3 gives "class Order3 { }" and a
        /// newline. Applied to the root, the built-in rules reach every order, including one
        /// brought in by xi:include.
        /// </summary>
        private const string Stylesheet = @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"">
  <xsl:output method=""text""/>
  <xsl:template match=""order"">class Order<xsl:value-of select=""@id""/> { }
</xsl:template>
</xsl:stylesheet>";

        [Fact]
        public void MenuHoldsTheSevenCommandsInOrderAllEnabled()
        {
            using (var project = new TestProject("Orders.xml"))
            {
                // Host loads the add-in as on Visual Studio's UI setup pass, so the menu and each
                // command's status can be read without running any command.
                var host = new Host(Path.Combine(project.Folder, "Test.csproj"));
                Assert.Equal(new[] { "Inject Text", "Merge Files", "Add Code-Behind File", "Remove All Code-Behind Files",
                    "Apply XQuery Transform", "Apply XSLT Transform", "Open Containing Folder" }, host.Menu());
                // Command names go without the add-in's ProgID, and every one must answer
                // Supported and Enabled even though Status selects no item.
                foreach (var command in new[] { "Inject", "MergeFiles", "AddCodeBehind", "RemoveCodeBehind", "ApplyXQueryTransform", "ApplyXsltTransform", "OpenContainingFolder" })
                    Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled, host.Status(command));
            }
        }

        [Fact]
        public void XsltTransformWritesTheOutputWithXIncludeNestedOnce()
        {
            using (var project = new TestProject("Orders.xml", "Entity.xsl"))
            {
                // The xslt attribute names the stylesheet, and the output is named from both base
                // names: Orders.xml with Entity.xsl gives Orders.Entity.cs.
                project["Orders.xml"] = @"<orders xslt=""Entity.xsl"" xmlns:xi=""http://www.w3.org/2001/XInclude""><order id=""1""/><xi:include href=""more.xml""/></orders>";
                project["more.xml"] = @"<order id=""2""/>";
                project["Entity.xsl"] = Stylesheet;
                project.Run("ApplyXsltTransform", "Orders.xml");
                // The control file is edited and saved between the runs.
                project["Orders.xml"] = project["Orders.xml"].Replace(@"id=""1""", @"id=""3""");
                project.Run("ApplyXsltTransform", "Orders.xml");
                // Order 3 comes from the edited control file and order 2 from more.xml, in
                // document order. So the second run's output replaced the first's, and the include
                // was read once.
                Assert.Equal("class Order3 { }\nclass Order2 { }\n", project["Orders.Entity.cs"]);
                // One child after two runs: the rerun reuses the nested item instead of adding it
                // again.
                Assert.Equal(new[] { "Orders.Entity.cs" }, project.Children("Orders.xml"));
                Assert.Empty(project.Boxes);
            }
        }

        [Fact]
        public void XQueryTransformPassesNamespaceAndBasename()
        {
            using (var project = new TestProject("Orders.xml", "Entity.xq"))
            {
                // The xquery attribute names the query, as xslt names the stylesheet.
                project["Orders.xml"] = @"<orders xquery=""Entity.xq""><order id=""7""/></orders>";
                project["Entity.xq"] = @"declare variable $namespace external; declare variable $basename external;
concat('namespace ', $namespace, ' { class ', $basename, /orders/order/@id, ' { } }')";
                project.Run("ApplyXQueryTransform", "Orders.xml");
                // $basename is Orders, the control file's name without extension, and $namespace
                // is Shop. With id 7 the concat gives this one string, with no trailing newline.
                Assert.Equal("namespace Shop { class Orders7 { } }", project["Orders.Entity.cs"]);
                Assert.Equal(new[] { "Orders.Entity.cs" }, project.Children("Orders.xml"));
            }
        }

        [Fact]
        public void MergeFilesConcatenatesNamedAndMaskedFilesButNotThePreviousOutput()
        {
            using (var project = new TestProject("Merge.xml"))
            {
                // A file element names one file or gives a mask, and the name attribute sets the
                // output, All.cs.
                project["Merge.xml"] = @"<merge name=""All.cs""><file name=""head.txt""/><file mask=""*.cs""/></merge>";
                project["head.txt"] = "// head";
                project["Body.cs"] = "class Body { }";
                // All.cs matches *.cs but must not be merged into itself.
                project["All.cs"] = "previous output";
                project.Run("MergeFiles", "Merge.xml");
                // Each part is followed by a newline, the named head.txt first, then the masked
                // Body.cs, and the old All.cs text is gone.
                Assert.Equal("// head\nclass Body { }\n", project["All.cs"]);
                Assert.Equal(new[] { "All.cs" }, project.Children("Merge.xml"));
            }
        }

        /// <summary>
        /// Cases: markers flush left in both files, the target's markers indented but the control
        /// file's not, and both indented alike; each must match.
        /// </summary>
        [Theory]
        [InlineData("", "")]
        [InlineData("    ", "")]
        [InlineData("    ", "    ")]
        public void InjectReplacesTheBlockBetweenTheMarkers(string indent, string markerIndent)
        {
            using (var project = new TestProject("Inject.xml"))
            {
                project["Inject.xml"] = string.Format(@"<injects><inject src=""new.txt"" dst=""Target.cs"" start=""{0}//start"" end=""{0}//end""/></injects>", markerIndent);
                project["new.txt"] = "x\ny\n";
                project["Target.cs"] = string.Format("a\n{0}//start\nold\n{0}//end\nb\n", indent);
                project.Run("Inject", "Inject.xml");
                // Marker lines keep their own indentation; only the lines between them change.
                Assert.Equal(string.Format("a\n{0}//start\nx\ny\n{0}//end\nb\n", indent), project["Target.cs"]);
                // A second run must find the markers again and leave the text as it is.
                project.Run("Inject", "Inject.xml");
                Assert.Equal(string.Format("a\n{0}//start\nx\ny\n{0}//end\nb\n", indent), project["Target.cs"]);
                Assert.Empty(project.Boxes);
            }
        }

        [Fact]
        public void AddCodeBehindMakesAnEmptyFileBesideTheSelectedOneNestedUnderIt()
        {
            using (var project = new TestProject("Form.cs") { Typed = "Form.gen.cs" })
            {
                project["Form.cs"] = "class Form { }";
                // Run is expected to return the single prompt the command showed, and the file it
                // makes takes the name in Typed.
                Assert.Equal(new[] { "Name of file: " }, project.Run("AddCodeBehind", "Form.cs"));
                Assert.Equal("", project["Form.gen.cs"]);
                Assert.Equal(new[] { "Form.gen.cs" }, project.Children("Form.cs"));
            }
        }

        [Fact]
        public void RemoveCodeBehindRemovesEveryChildFromProjectAndDisk()
        {
            // The child>parent entries start two files already nested under Orders.xml.
            using (var project = new TestProject("Orders.xml", "Orders.A.cs>Orders.xml", "Orders.B.cs>Orders.xml"))
            {
                project["Orders.xml"] = project["Orders.A.cs"] = project["Orders.B.cs"] = "";
                // Two children matter: ProjectItems is walked by index, so removing while walking
                // can skip the second, yet both must go.
                project.Run("RemoveCodeBehind", "Orders.xml");
                Assert.Empty(project.Children("Orders.xml"));
                Assert.Null(project["Orders.A.cs"]);
                Assert.Null(project["Orders.B.cs"]);
                // The selected file itself stays on disk with its empty text.
                Assert.Equal("", project["Orders.xml"]);
            }
        }

        [Fact]
        public void OpenContainingFolderStartsTheShellOnTheFolder()
        {
            using (var project = new TestProject("Orders.xml"))
            {
                project["Orders.xml"] = "";
                // Mono's shell-execute of a folder fails before it opens anything.
                var failure = Assert.Throws<Win32Exception>(() => project.Run("OpenContainingFolder", "Orders.xml"));
                // The stack trace shows the failure came from the command's own start of the
                // shell, not from the host.
                Assert.Contains("Methods.OpenContainingFolder", failure.StackTrace);
            }
        }
    }
}
