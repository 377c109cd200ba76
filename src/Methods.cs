/*
 * Implements the add-in's commands, each working on the items currently selected through the DTE
 * automation object. The XSLT and XQuery commands read a control XML file whose root attributes
 * name either one transform or a batch script of transforms. They derive an output path for each
 * transform and call DoXsltTransform or DoXQueryTransform, which regenerate that file, replace its
 * project item under the source item, and format it in the editor. MergeFiles concatenates the
 * files listed in a merge spec, Inject splices one file between marker lines of another,
 * RemoveCodeBehind deletes nested items, and OpenContainingFolder opens the items' folders. The
 * class keeps no state, and most failures are reported in message boxes rather than returned to
 * the caller.
 */
using System;
using EnvDTE;
using EnvDTE80;
using System.Windows.Forms;
using System.IO;
using System.Text;
using Mvp.Xml.Common.Xsl;
using System.Xml.Xsl;
using Mvp.Xml.XInclude;
using System.Reflection;
using System.Xml;
using Altova.AltovaXML;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;

namespace CodeGenUtils
{
    /// <summary>
    /// Holds static helpers only; the internal methods are command entry points and the private
    /// ones are shared between them.
    /// </summary>
    class Methods
    {
        /// <summary>
        /// For each selected .xml file, runs the query named by the root 'xquery' attribute first,
        /// then every transform listed in the batch file named by 'script'; both attributes may be
        /// present. Because the try wraps the whole loop, the first exception shows one error box
        /// and leaves the remaining selected items unprocessed.
        /// </summary>
        internal static void ApplyXQueryTransform(DTE2 app, AddIn addIn)
        {
            try
            {
                foreach (SelectedItem item in app.SelectedItems)
                {
                    // Index 1 asks for the item's first file name, which the rest of the method
                    // uses as a full path.
                    String fileName = item.ProjectItem.get_FileNames(1);
                    // The comparison is case-sensitive, so a name ending in '.XML' is rejected
                    // here.
                    if (!fileName.EndsWith(".xml"))
                        throw new InvalidOperationException("XQuery transformations can only be performed on xml files.");

                    XmlDocument control = new XmlDocument();
                    // With no resolver, DTDs and external entities referenced by the control file
                    // are not fetched while loading.
                    control.XmlResolver = null;
                    control.Load(fileName);

                    // Only attributes on the root element are consulted; the element's content is
                    // never read by this command.
                    XmlAttribute xquery = control.DocumentElement.Attributes["xquery"];
                    XmlAttribute script = control.DocumentElement.Attributes["script"];

                    if (xquery == null && script == null)
                    {
                        throw new InvalidOperationException(String.Format(
                            "'{0}' has neither 'xquery' nor 'script' attributes at top level.",
                            Path.GetFileName(fileName)));
                    }

                    if (xquery != null)
                    {
                        // LocateFile tries the value as given and then as a sibling of the control
                        // file; if neither exists it returns the value unchanged, so the existence
                        // check below throws.
                        String transFileName = LocateFile(fileName, xquery.Value);
                        if (!File.Exists(transFileName))
                        {
                            throw new InvalidOperationException(
                                String.Format("File '{0}' specified in '{1}' cannot be found in the solution.",
                                transFileName,
                                Path.GetFileName(fileName)));
                        }

                        String targetFileName, noExtensionSource, noExtensionDest;

                        noExtensionSource = fileName.Replace(".xml", "");
                        noExtensionDest = Path.GetFileNameWithoutExtension(transFileName);
                        // Example: control 'C:\p\Model.xml' with query 'Gen.xq' gives
                        // 'C:\p\Model.Gen.cs', but query 'Model.xq' gives just 'C:\p\Model.cs'
                        // because the source name already ends with the transform name.
                        if (!noExtensionSource.EndsWith(noExtensionDest))
                            targetFileName = String.Format("{0}.{1}.cs", noExtensionSource, noExtensionDest);
                        else
                            targetFileName = noExtensionSource + ".cs";
                        // The selected item is passed as parent so the generated file is nested
                        // under it in the project.
                        DoXQueryTransform(app, item.ProjectItem, fileName, transFileName, targetFileName);
                    }

                    if (script != null)
                    {
                        // Load the batch instructions
                        String batchFileName = LocateFile(fileName, script.Value);
                        if (!File.Exists(batchFileName))
                        {
                            throw new InvalidOperationException(
                                String.Format("File '{0}' specified in '{1}' cannot be found in the solution.",
                                batchFileName,
                                Path.GetFileName(fileName)));
                        }
                        var batch = new XmlDocument();
                        batch.XmlResolver = null;
                        batch.Load(batchFileName);
                        // Each script/transform element must carry an 'xquery' attribute; paths in
                        // it are resolved against the control file, not the batch file.
                        foreach (XmlNode scriptNode in batch.SelectNodes("script/transform"))
                        {
                            String transFileName = LocateFile(fileName, scriptNode.Attributes["xquery"].Value);
                            if (!File.Exists(transFileName))
                            {
                                throw new InvalidOperationException(
                                    String.Format("File '{0}' specified in '{1}' cannot be found in the solution.",
                                    transFileName,
                                    Path.GetFileName(batchFileName)));
                            }

                            // Example: ext='.sql' with query 'Tables.xq' on 'C:\p\Model.xml'
                            // produces 'C:\p\Model.Tables.sql'.
                            String ext = ".cs";
                            if (scriptNode.Attributes["ext"] != null)
                                ext = scriptNode.Attributes["ext"].Value;

                            // Unlike the single-transform case, batch outputs always include the
                            // transform name, even when it matches the source name.
                            String targetFileName = String.Format("{0}.{1}{2}",
                                fileName.Replace(".xml", ""),
                                Path.GetFileNameWithoutExtension(transFileName),
                                ext);

                            DoXQueryTransform(app, item.ProjectItem, fileName, transFileName, targetFileName);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // A single box reports the first failure; nothing generated before the failure is
                // rolled back.
                MessageBox.Show(
                    String.Format("An error has occured:{0}{0}{1}", Environment.NewLine, x.Message),
                    "CodeGenUtils",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Same flow as ApplyXQueryTransform, reading 'xslt' attributes and calling
        /// DoXsltTransform; that method writes transform errors into the output file, so failures
        /// reaching this catch are mostly missing files or project and editor errors.
        /// </summary>
        internal static void ApplyXsltTransform(DTE2 app, AddIn addIn)
        {
            try
            {
                foreach (SelectedItem item in app.SelectedItems)
                {
                    String fileName = item.ProjectItem.get_FileNames(1);
                    if (!fileName.EndsWith(".xml"))
                        throw new InvalidOperationException("XSLT transformations can only be performed on xml files.");

                    XmlDocument control = new XmlDocument();
                    control.XmlResolver = null;
                    control.Load(fileName);

                    XmlAttribute xslt = control.DocumentElement.Attributes["xslt"];
                    XmlAttribute script = control.DocumentElement.Attributes["script"];

                    if (xslt == null && script == null)
                    {
                        throw new InvalidOperationException(String.Format(
                            "'{0}' has neither 'xslt' nor 'script' attributes at top level.",
                            Path.GetFileName(fileName)));
                    }

                    if (xslt != null)
                    {
                        String transFileName = LocateFile(fileName, xslt.Value);
                        if (!File.Exists(transFileName))
                        {
                            throw new InvalidOperationException(
                                String.Format("File '{0}' specified in '{1}' cannot be found in the solution.",
                                transFileName,
                                Path.GetFileName(fileName)));
                        }

                        String targetFileName, noExtensionSource, noExtensionDest;

                        noExtensionSource = fileName.Replace(".xml", "");
                        noExtensionDest = Path.GetFileNameWithoutExtension(transFileName);
                        if (!noExtensionSource.EndsWith(noExtensionDest))
                            targetFileName = String.Format("{0}.{1}.cs", noExtensionSource, noExtensionDest);
                        else
                            targetFileName = noExtensionSource + ".cs";
                        DoXsltTransform(app, item.ProjectItem, fileName, transFileName, targetFileName);
                    }

                    if (script != null)
                    {
                        // Load the batch instructions
                        String batchFileName = LocateFile(fileName, script.Value);
                        if (!File.Exists(batchFileName))
                        {
                            throw new InvalidOperationException(
                                String.Format("File '{0}' specified in '{1}' cannot be found in the solution.",
                                batchFileName,
                                Path.GetFileName(fileName)));
                        }
                        var batch = new XmlDocument();
                        batch.XmlResolver = null;
                        batch.Load(batchFileName);
                        foreach (XmlNode scriptNode in batch.SelectNodes("script/transform"))
                        {
                            // Batch entries here need an 'xslt' attribute rather than 'xquery', so
                            // one batch file can serve both commands only if its entries carry
                            // both.
                            String transFileName = LocateFile(fileName, scriptNode.Attributes["xslt"].Value);
                            if (!File.Exists(transFileName))
                            {
                                throw new InvalidOperationException(
                                    String.Format("File '{0}' specified in '{1}' cannot be found in the solution.",
                                    transFileName,
                                    Path.GetFileName(batchFileName)));
                            }

                            String ext = ".cs";
                            if (scriptNode.Attributes["ext"] != null)
                                ext = scriptNode.Attributes["ext"].Value;

                            String targetFileName = String.Format("{0}.{1}{2}",
                                fileName.Replace(".xml", ""),
                                Path.GetFileNameWithoutExtension(transFileName),
                                ext);

                            // Output naming follows the batch rule above: source base name,
                            // transform base name, then 'ext' or '.cs'.
                            DoXsltTransform(app, item.ProjectItem, fileName, transFileName, targetFileName);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(
                    String.Format("An error has occured:{0}{0}{1}", Environment.NewLine, x.Message),
                    "CodeGenUtils",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Builds one file per selected merge spec by appending the lines of the listed files in
        /// document order. Unlike the transform commands, most problems show a box and skip to the
        /// next selected item instead of ending the loop.
        /// </summary>
        internal static void MergeFiles(DTE2 app, AddIn addIn)
        {
            foreach (SelectedItem item in app.SelectedItems)
            {
                if (item == null)
                    continue;

                // Index 1 asks for the item's first file name, used as the spec's full path.
                String specFileName = item.ProjectItem.get_FileNames(1);
                if (specFileName == null)
                {
                    MessageBox.Show(
                        "Could not get file name for selected project item.",
                        "Code Generation Utilities",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else
                {
                    // Skipping with continue lets the other selected specs still be merged.
                    if (!specFileName.EndsWith(".xml"))
                    {
                        MessageBox.Show(String.Format(
                            "The file '{0}' is not an XML file. Only XML files are allowed as merge specifications.", specFileName));
                        continue;
                    }

                    var merge = new XmlDocument();
                    merge.XmlResolver = null;
                    try
                    {
                        // A malformed spec shows the parser message and moves on to the next item.
                        merge.Load(specFileName);
                    }
                    catch (Exception x)
                    {
                        MessageBox.Show(x.Message);
                        continue;
                    }
                    var mergeNode = merge.SelectSingleNode("merge");

                    // Determine the name of output file
                    if (mergeNode.Attributes["name"] == null)
                    {
                        MessageBox.Show(String.Format(
                            "Top-level 'merge' node in file '{0}' does not have a 'name' attribute.",
                            specFileName));
                        continue;
                    }
                    // The output name is resolved in the spec's own directory; e.g. spec
                    // 'C:\p\all.xml' with name='All.cs' writes 'C:\p\All.cs'.
                    var mergedFileName = Path.Combine(
                        specFileName.Substring(0, specFileName.LastIndexOf('\\')),
                        mergeNode.Attributes["name"].Value);

                    // Get file definitions
                    var nodeList = merge.SelectNodes("merge/file[@name or @mask]");
                    if (nodeList.Count == 0)
                    {
                        MessageBox.Show(String.Format(
                            "The file '{0}' did not contain any <file> nodes with a 'name' or 'mask' attributes.",
                            specFileName));
                        continue;
                    }

                    var specPath = specFileName.Substring(0, specFileName.LastIndexOf('\\'));
                    var outputBuilder = new StringBuilder();
                    // The lambda appends to the shared builder, so files land in the order the
                    // nodes are visited; a missing file shows a box and is left out while the
                    // merge continues.
                    Action<String> Merge = (fileName) =>
                        {
                            // When the argument is already rooted, Path.Combine returns it
                            // unchanged, so full paths from the mask branch pass straight through.
                            var fullFilePath = Path.Combine(specPath, fileName);
                            if (!File.Exists(fullFilePath))
                            {
                                MessageBox.Show(
                                    String.Format(
                                        "The file '{0}' in the specification file '{1}' could not be found and will not be processed.",
                                        fullFilePath, specFileName));
                                return;
                            }

                            foreach (var line in File.ReadAllLines(fullFilePath))
                            {
                                outputBuilder.AppendLine(line);
                            }
                        };
                    foreach (XmlNode node in nodeList)
                    {
                        // A node with both attributes is treated as a name entry; its mask is
                        // ignored.
                        if (node.Attributes["name"] != null)
                        {
                            Merge(node.Attributes["name"].Value);
                        }
                        else if (node.Attributes["mask"] != null)
                        {
                            // Directory.GetFiles returns full paths in the order the file system
                            // gives them, not sorted.
                            foreach (var fileName in Directory.GetFiles(
                                specPath,
                                node.Attributes["mask"].Value))
                            {
                                // Without this, a mask such as '*.cs' would read the previous
                                // merged output back into the new one.
                                if (mergedFileName == fileName) // avoid the merge redundancy
                                    continue;

                                Merge(fileName);
                            }
                        }
                    }
                    // The old output is removed before writing so the new text fully replaces it.
                    if (File.Exists(mergedFileName))
                        File.Delete(mergedFileName);
                    File.WriteAllText(mergedFileName, outputBuilder.ToString());
                    try
                    {
                        // Make sure there is an item for this file in the project
                        if (item.ProjectItem.ProjectItems.AddFromFile(mergedFileName) == null)
                            MessageBox.Show(String.Format("Could not create project item for '{0}'.", mergedFileName));
                    }
                    catch (Exception x)
                    {
                        MessageBox.Show(x.Message);
                        // Rethrowing sends the error to the caller and stops processing of any
                        // remaining selected specs.
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Collects the distinct folders of the selected items and opens each once; items whose
        /// path cannot be read are skipped silently.
        /// </summary>
        internal static void OpenContainingFolder(DTE2 app)
        {
            var paths = new List<string>();
            foreach (SelectedItem item in app.SelectedItems)
            {
                try
                {
                    string fileName = item.ProjectItem.get_FileNames(1);
                    // The folder is everything before the last backslash, e.g. 'C:\p\src\A.cs'
                    // gives 'C:\p\src'.
                    string path = fileName.Substring(0, fileName.LastIndexOf("\\"));
                    // Two selected files in one folder therefore open a single window.
                    if (!paths.Contains(path))
                        paths.Add(path);
                }
                catch { }
            }

            foreach (String p in paths)
            {
                // Passing a directory path to Process.Start hands it to the shell, which opens the
                // folder.
                Process.Start(p);
            }
        }
        /// <summary>
        /// Returns the containing project's DefaultNamespace property, or an empty string when no
        /// such property exists; used as the query's 'namespace' variable.
        /// </summary>
        private static String GetNamespace(ProjectItem parentItem)
        {
            Project p = parentItem.ContainingProject;
            foreach (EnvDTE.Property item in p.Properties)
            {
                if (item.Name == "DefaultNamespace")
                    return item.Value as String;
            }
            return string.Empty;
        }
        /// <summary>
        /// Resolves a reference from a control file: the name as given first (absolute, or relative
        /// to the process working directory), then the same name beside refPath. Example: refPath
        /// 'C:\p\Model.xml' and 'T.xslt' tries 'C:\p\T.xslt'. When neither exists the input is
        /// returned and the caller's existence check reports it.
        /// </summary>
        private static String LocateFile(String refPath, String filename)
        {
            if (File.Exists(filename))
                return filename;

            var temp = refPath.Replace(Path.GetFileName(refPath), filename);
            if (File.Exists(temp))
                return temp;

            return filename;
        }
        /// <summary>
        /// For each selected &lt;injects&gt; file, copies each &lt;inject&gt; element's src file
        /// into its dst file, replacing whatever lies between the start and end marker lines. An
        /// exception stops the remaining injects of that item only; the next selected item still
        /// runs.
        /// </summary>
        internal static void Inject(DTE2 app, AddIn addIn)
        {
            // Every <inject> must carry all four attributes before any file is touched.
            var mandatory = new string[] { "src", "dst", "start", "end" };
            foreach (SelectedItem item in app.SelectedItems)
            {
                try
                {
                    string fileName = item.ProjectItem.get_FileNames(1);

                    XElement xel = XElement.Load(fileName);
                    if (xel.Name != "injects")
                        throw new ApplicationException(string.Format("The file '{0}' does not have an <injects> element.", fileName));
                    foreach (var injector in xel.Elements("inject"))
                    {
                        foreach (var required in mandatory)
                        {
                            if (injector.Attribute(required) == null)
                                throw new ApplicationException(string.Format("Tag is missing a '{0}' attribute.", required));
                        }

                        // src and dst are relative to the directory of the injects file.
                        var directory = fileName.Substring(0, fileName.LastIndexOf('\\'));
                        var source = Path.Combine( directory, injector.Attribute("src").Value);
                        var destination = Path.Combine( directory, injector.Attribute("dst").Value);

                        if (!File.Exists(source))
                            throw new ApplicationException(string.Format("The source file '{0}' was not found.", source));
                        if (!File.Exists(destination))
                            throw new ApplicationException(string.Format("The destination file '{0}' was not found.", destination));
                        // Only the combined path strings are compared, so the same file reached by
                        // two different spellings passes this check.
                        if (source == destination)
                            throw new ApplicationException("Source and destination cannot equal the same value.");

                        string[] input = File.ReadAllLines(source);
                        if (input.Length == 0)
                            throw new ApplicationException(string.Format("Source file '{0}' is empty.", source));

                        string[] output = File.ReadAllLines(destination);
                        if (output.Length == 0)
                            throw new ApplicationException(string.Format("Target file '{0}' is empty.", destination));

                        // Markers are trimmed here and lines are trimmed at each comparison, so
                        // indentation on either side never matters.
                        string start = injector.Attribute("start").Value.Trim();
                        string end = injector.Attribute("end").Value.Trim();

                        // Both markers must exist as whole lines in the destination, indentation
                        // aside, and start must come before end.
                        int startPos = Array.FindIndex(output, line => line.Trim() == start);
                        if (startPos == -1)
                            throw new ApplicationException(string.Format("Start marker '{0}' not found in '{1}'.", start, destination));
                        int endPos = Array.FindIndex(output, line => line.Trim() == end);
                        if (endPos == -1)
                            throw new ApplicationException(string.Format("End marker '{0}' not found in '{1}'.", end, destination));
                        // Example: start and end with the same text match the same first line,
                        // giving equal positions, so this throws.
                        if (endPos <= startPos)
                            throw new ApplicationException(string.Format("End marker must appear after start marker in '{0}'.", destination));

                        StringBuilder result = new StringBuilder();

                        // Walks the destination once: lines after a start marker are dropped until
                        // an end marker, and the source lines are written in their place. Example:
                        // lines A, //S, old, //E, B with start //S and end //E become A, //S, new
                        // lines, //E, B.
                        bool insideCutRegion = false;
                        foreach (string line in output)
                        {
                            // Every line that matches start receives a copy of the input, not just
                            // the first match found above.
                            if (line.Trim() == start)
                            {
                                // Keep the marker
                                result.AppendLine(line);

                                // append lines from input
                                foreach (string newLine in input)
                                {
                                    result.AppendLine(newLine);
                                }

                                insideCutRegion = true;
                            }
                            else if (line.Trim() == end)
                            {
                                // The end marker is kept and closes the region, so lines after it
                                // are copied again.
                                result.AppendLine(line);
                                insideCutRegion = false;
                            }
                            else if(!insideCutRegion)
                            {
                                result.AppendLine(line);
                            }
                        }

                        try
                        {
                            // The existing file is removed before the new text is written.
                            File.Delete(destination); // work around bug in TFS API ?!?
                            File.WriteAllText(destination, result.ToString()); 
                        }
                        catch (UnauthorizedAccessException x)
                        {
                            // Only access errors are handled here, so the remaining <inject>
                            // elements of this file still run after the box.
                            MessageBox.Show(string.Format("The file '{0}' could not be altered. If it is under source control, check it out before changing it.{1}{2}", destination, Environment.NewLine, x.Message));
                        }
                    }
                }
                catch (Exception x)
                {
                    // Any other failure stops this item's remaining injects but not the other
                    // selected items.
                    MessageBox.Show(x.Message);
                }
            }
        }
        /// <summary>
        /// Removes every project item nested under each selected item and deletes its file from
        /// disk; the selected items themselves stay.
        /// </summary>
        internal static void RemoveCodeBehind(DTE2 app, AddIn addIn)
        {
            foreach (SelectedItem item in app.SelectedItems)
            {
                try
                {
                    if (item.ProjectItem.ProjectItems.Count > 0) // kids
                    {
                        // The children are copied into a list first because removing an item
                        // changes the collection being iterated.
                        foreach (ProjectItem child in item.ProjectItem.ProjectItems.Cast<ProjectItem>().ToList())
                        {
                            string filename = child.get_FileNames(1);
                            // The item leaves the project before its file is deleted; a child
                            // whose file is already gone is just removed.
                            child.Remove();
                            if (File.Exists(filename))
                            {
                                File.Delete(filename);
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    MessageBox.Show(x.Message);
                }
            }
        }
        /// <summary>
        /// Runs the query on the source through the AltovaXML COM application, writes the text
        /// result to targetPath, and re-registers that file under parentItem. Exceptions are not
        /// caught here; they reach the caller's error box.
        /// </summary>
        private static void DoXQueryTransform(DTE2 app, ProjectItem parentItem, string srcPath, string transPath, string targetPath)
        {
            // http://www.altova.com/altovaxml_sdk_doc/interfaces/IApplication.html#XQuery

            var oApp = new ApplicationClass();
            // Input and query are set by file name, so the engine reads both files itself.
            IXQuery xquery = oApp.XQuery;
            xquery.InputXMLFileName = srcPath;
            xquery.XQueryFileName = transPath;
            xquery.OutputOmitXMLDeclaration = true;
            // Text output with no XML declaration lets the query emit plain source code.
            xquery.OutputMethod = "text";

            var executingAssembly = Assembly.GetExecutingAssembly().GetName();
            // These values are exposed to the query as external variables it can declare and use
            // in the generated header or code.
            xquery.AddExternalVariable("author", "Selvetia");
            // The timestamp uses the current culture's default date and time format.
            xquery.AddExternalVariable("datetime", DateTime.Now.ToString());
            xquery.AddExternalVariable("genname", executingAssembly.Name);
            xquery.AddExternalVariable("genver", String.Format("{0}.{1}", executingAssembly.Version.Major, executingAssembly.Version.Minor));
            xquery.AddExternalVariable("namespace", GetNamespace(parentItem));
            // E.g. source 'C:\p\Model.xml' yields basename 'Model'.
            xquery.AddExternalVariable("basename", Path.GetFileNameWithoutExtension(srcPath));

            string result = xquery.ExecuteAndGetResultAsString();

            // Existing project items pointing at the target are removed by exact path string match
            // before the file is deleted, so the later AddFromFile does not leave a second entry.
            if (File.Exists(targetPath))
            {
                foreach (ProjectItem item in parentItem.ProjectItems)
                {
                    if (item.get_FileNames(1) == targetPath)
                    {
                        item.Remove();
                    }
                }
                File.Delete(targetPath);
            }

            File.WriteAllText(targetPath, result);
            // The new file is nested under the source item.
            parentItem.ProjectItems.AddFromFile(targetPath);
            app.OpenFile(EnvDTE.Constants.vsViewKindCode, targetPath).Visible = true; // in order to run formatting
            try
            {
                // Formatting is optional; if the command is unavailable the unformatted text is
                // still saved.
                app.ExecuteCommand("Edit.FormatDocument", "");
            }
            catch { }
            // Closing with save keeps the formatted text on disk.
            app.ActiveDocument.Close(vsSaveChanges.vsSaveChangesYes);
        }

        /// <summary>
        /// Applies an XSLT stylesheet to the source with XInclude processing, writes the result to
        /// targetPath, and re-registers it under parentItem like DoXQueryTransform. Transform
        /// failures are written into the output file instead of thrown; only file and project
        /// failures are thrown, as ApplicationException.
        /// </summary>
        private static void DoXsltTransform(DTE2 app, ProjectItem parentItem, string srcPath, string transPath, string targetPath)
        {
            // These checks run only in debug builds; release builds rely on the callers' existence
            // checks.
            Debug.Assert(app != null);
            Debug.Assert(parentItem != null);
            Debug.Assert(File.Exists(srcPath));
            Debug.Assert(File.Exists(transPath));

            // Removes any '•' characters from the target path before it is used.
            targetPath = targetPath.Replace("•", "");

            StringBuilder result = new StringBuilder();
            try
            {
                // The argument list stays empty, so unlike the XQuery path no parameters reach the
                // stylesheet.
                var xslArguments = new XsltArgumentList();

                MvpXslTransform xslt = new MvpXslTransform(true);
                xslt.Load(transPath);

                using (var reader = new StreamReader(srcPath))
                {
                    // XInclude elements in the source are expanded before the stylesheet sees the
                    // input.
                    var inXml = new XIncludingReader(reader);
                    var sw = new StringWriter(result);
                    var input = new XmlInput(inXml);
                    var output = new XmlOutput(sw);
                    xslt.Transform(input, xslArguments, output);
                }
            }
            catch (XsltException x)
            {
                // Writing a '#error' line makes a C# compiler report the transform failure when
                // the generated file is built.
                result.AppendFormat("#error {0} at line {1} pos {2}: {3}",
                    x.GetType().Name, x.LineNumber, x.LinePosition, x.Message);
            }
            catch (Exception x)
            {
                // Other errors put the message and stack trace into the output file instead.
                result.AppendLine(x.Message + Environment.NewLine + x.StackTrace);
            }

            // Second phase: the result, whether output or error text, always replaces the target
            // file and its project item.
            try
            {
                // Clear up previous files (if any)
                if (File.Exists(targetPath))
                {
                    foreach (ProjectItem item in parentItem.ProjectItems)
                    {
                        if (item.get_FileNames(1) == targetPath)
                            item.Remove();
                    }

                    File.Delete(targetPath);
                }

                File.WriteAllText(targetPath, result.ToString());
                parentItem.ProjectItems.AddFromFile(targetPath);
                app.OpenFile(EnvDTE.Constants.vsViewKindCode, targetPath).Visible = true; // in order to run formatting
                try
                {
                    app.ExecuteCommand("Edit.FormatDocument", "");
                }
                catch {/* ignore */}
                app.ActiveDocument.Close(vsSaveChanges.vsSaveChangesYes);
            }
            catch (Exception x)
            {
                // Only the message is carried over to the new exception, which the caller shows in
                // its error box.
                throw new ApplicationException(x.Message);
            }
        }
    }
}
