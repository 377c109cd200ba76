/*
 * Tests that run each command of the tool on a small throwaway project and check its outcome. Each
 * test writes its input files through the TestProject indexer and runs one command on the selected
 * items. It then checks three things: the "caption: text" list of message boxes and dialogs that
 * the run returns, the files left in the folder, and which items the project file nests under the
 * selected one.
 */
using System.IO;
using Xunit;

namespace CodeGenUtils.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Emits the text "generated" whatever the input is, so a target's contents show that this
        /// stylesheet really ran.
        /// </summary>
        private const string Stylesheet = @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"">
  <xsl:output method=""text""/>
  <xsl:template match=""/"">generated</xsl:template>
</xsl:stylesheet>";

        [Fact]
        public void TargetNamesFollowTheBatchExtAndTheOverlapRule()
        {
            using (var project = new TestProject("Orders.xml", "OrdersEntity.xml"))
            {
                // The script attribute sends the transform through batch.xml, whose ext ".sql"
                // replaces the default ".cs" on the target name.
                project["Orders.xml"] = @"<orders script=""batch.xml""/>";
                project["batch.xml"] = @"<script><transform xslt=""Entity.xsl"" ext="".sql""/></script>";
                project["OrdersEntity.xml"] = @"<orders xslt=""Entity.xsl""/>";
                project["Entity.xsl"] = Stylesheet;
                project.Run("ApplyXsltTransform", "Orders.xml", "OrdersEntity.xml");
                // The target name joins the control file's base name with the stylesheet's base
                // name: "Orders" + ".Entity" + ".sql".
                Assert.Equal(new[] { "Orders.Entity.sql" }, project.Children("Orders.xml"));
                Assert.Equal("generated", project["Orders.Entity.sql"]);
                // With "Entity" already at the end of "OrdersEntity", the expected name is
                // OrdersEntity.cs rather than OrdersEntity.Entity.cs.
                Assert.Equal(new[] { "OrdersEntity.cs" }, project.Children("OrdersEntity.xml"));
            }
        }

        /// <summary>
        /// One case selects a file that is not xml; the other selects an xml file with no usable
        /// attribute.
        /// </summary>
        [Theory]
        [InlineData("Entity.xsl", "can only be performed on xml files")]
        [InlineData("Orders.xml", "has neither 'xslt' nor 'script' attributes")]
        public void TransformRejectsAControlFileItCannotUse(string selected, string message)
        {
            using (var project = new TestProject("Orders.xml", "Entity.xsl"))
            {
                project["Orders.xml"] = "<orders/>";
                project["Entity.xsl"] = Stylesheet;
                var box = Assert.Single(project.Run("ApplyXsltTransform", selected));
                Assert.StartsWith("CodeGenUtils: ", box);
                Assert.Contains(message, box);
                // Only Test.csproj, Orders.xml and Entity.xsl remain, so the rejected run wrote no
                // target.
                Assert.Equal(3, Directory.GetFiles(project.Folder).Length);
            }
        }

        [Fact]
        public void XsltErrorIsWrittenAsAnErrorLine()
        {
            using (var project = new TestProject("Orders.xml"))
            {
                project["Orders.xml"] = @"<orders xslt=""Broken.xsl""/>";
                // xsl:nonsense is not an XSLT instruction, so loading this stylesheet fails.
                project["Broken.xsl"] = @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform""><xsl:nonsense/></xsl:stylesheet>";
                project.Run("ApplyXsltTransform", "Orders.xml");
                // A stylesheet error shows no box; the message lands in the target file as a
                // "#error " line, and that file is still nested.
                Assert.StartsWith("#error ", project["Orders.Broken.cs"]);
                Assert.Equal(new[] { "Orders.Broken.cs" }, project.Children("Orders.xml"));
            }
        }

        [Fact]
        public void FailingQueryIsReportedAndWritesNoTarget()
        {
            using (var project = new TestProject("Orders.xml"))
            {
                project["Orders.xml"] = @"<orders xquery=""Broken.xq""/>";
                // An unfinished query; unlike an XSLT failure, it is shown in a box and no target
                // file is written or nested.
                project["Broken.xq"] = "concat(";
                var box = Assert.Single(project.Run("ApplyXQueryTransform", "Orders.xml"));
                Assert.StartsWith("CodeGenUtils: An error has occured:", box);
                Assert.Null(project["Orders.Broken.cs"]);
                Assert.Empty(project.Children("Orders.xml"));
            }
        }

        /// <summary>
        /// The cases are a spec with no end attribute, a start marker absent from the target, and
        /// markers whose end text comes first in the target.
        /// </summary>
        [Theory]
        [InlineData(@"src=""new.txt"" dst=""Target.cs"" start=""//start""", "Tag is missing a 'end' attribute.")]
        [InlineData(@"src=""new.txt"" dst=""Target.cs"" start=""//begin"" end=""//end""", "Start marker '//begin' not found")]
        [InlineData(@"src=""new.txt"" dst=""Target.cs"" start=""//end"" end=""//start""", "End marker must appear after start marker")]
        public void InjectReportsABrokenSpecAndLeavesTheTarget(string attributes, string message)
        {
            using (var project = new TestProject("Inject.xml"))
            {
                project["Inject.xml"] = "<injects><inject " + attributes + "/></injects>";
                project["new.txt"] = "x";
                project["Target.cs"] = "a\n//start\nold\n//end\nb\n";
                Assert.Contains(message, Assert.Single(project.Run("Inject", "Inject.xml")));
                // Every failed spec leaves the target byte for byte as it was.
                Assert.Equal("a\n//start\nold\n//end\nb\n", project["Target.cs"]);
            }
        }

        [Fact]
        public void MergeWithoutANameWritesNothing()
        {
            using (var project = new TestProject("Merge.xml"))
            {
                project["Merge.xml"] = @"<merge><file name=""a.txt""/></merge>";
                project["a.txt"] = "a";
                Assert.Contains("does not have a 'name' attribute", Assert.Single(project.Run("MergeFiles", "Merge.xml")));
                // Just Test.csproj, Merge.xml and a.txt, so no merged file was created.
                Assert.Equal(3, Directory.GetFiles(project.Folder).Length);
                Assert.Empty(project.Children("Merge.xml"));
            }
        }

        [Fact]
        public void MergeReportsAMissingFileAndMergesTheRest()
        {
            using (var project = new TestProject("Merge.xml"))
            {
                project["Merge.xml"] = @"<merge name=""All.txt""><file name=""gone.txt""/><file name=""a.txt""/></merge>";
                project["a.txt"] = "a";
                Assert.Contains("gone.txt' in the specification file", Assert.Single(project.Run("MergeFiles", "Merge.xml")));
                // The missing file is skipped after its box, and each merged file is followed by a
                // newline, giving "a\n".
                Assert.Equal("a\n", project["All.txt"]);
                Assert.Equal(new[] { "All.txt" }, project.Children("Merge.xml"));
            }
        }

        [Fact]
        public void AddCodeBehindUsesAnExistingPathAsItIs()
        {
            using (var project = new TestProject("Form.cs"))
            {
                project["Form.cs"] = "";
                project["Base.cs"] = "class Base { }";
                // The full path of an existing file is typed into the name dialog before OK.
                project.Typed = Path.Combine(project.Folder, "Base.cs");
                project.Run("AddCodeBehind", "Form.cs");
                Assert.Equal("class Base { }", project["Base.cs"]);
                Assert.Equal(new[] { "Base.cs" }, project.Children("Form.cs"));
                // No third file appears and Base.cs keeps its text; the existing file is only
                // nested under Form.cs.
                Assert.Equal(3, Directory.GetFiles(project.Folder).Length);
            }
        }

        [Fact]
        public void AddCodeBehindClosedWithoutOkAddsNothing()
        {
            using (var project = new TestProject("Form.cs"))
            {
                project["Form.cs"] = "";
                // With Typed left null the dialog is closed without OK; it is not a message box,
                // so its text reads as empty after the "Name of file" caption.
                Assert.Equal(new[] { "Name of file: " }, project.Run("AddCodeBehind", "Form.cs"));
                Assert.Empty(project.Children("Form.cs"));
                // Test.csproj and Form.cs only.
                Assert.Equal(2, Directory.GetFiles(project.Folder).Length);
            }
        }
    }
}
