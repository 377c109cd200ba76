/*
 * A Visual Studio add-in that adds a "Code Generation" submenu to the project item context menu
 * and runs file-generation commands on the selected items. OnConnection stores the host and add-in
 * objects in the two fields and, during UI setup, registers the named commands and places them in
 * the submenu. QueryStatus enables those commands, and Exec matches the full command name and
 * hands the stored objects to a static handler. Several handlers first save all open documents so
 * they read current content from disk. Inject splices the lines of a source file between marker
 * lines of a destination file, as listed in an XML spec file.
 */
namespace CodeGenUtils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.Windows.Forms;
    using Extensibility;
    using EnvDTE;
    using EnvDTE80;
    using System.Xml.Linq;

    using Commands = EnvDTE.Commands;
    using CommandBarButton = Microsoft.VisualStudio.CommandBars.CommandBarButton;
    using CommandBarPopup = Microsoft.VisualStudio.CommandBars.CommandBarPopup;
    using CommandBar = Microsoft.VisualStudio.CommandBars.CommandBar;
    using CommandBars = Microsoft.VisualStudio.CommandBars.CommandBars;
    using CommandBarControls = Microsoft.VisualStudio.CommandBars.CommandBarControls;
    using CommandBarControl = Microsoft.VisualStudio.CommandBars.CommandBarControl;
    using MsoControlType = Microsoft.VisualStudio.CommandBars.MsoControlType;
    using System.Reflection;
    using System.Xml.XPath;
    using CodeGenUtils;

    /// <summary>The object for implementing an Add-in.</summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        /// <summary>
        /// Root automation object of the host. It is set in OnConnection and read by Exec to reach
        /// the selection and run host commands, so it is null until OnConnection has run.
        /// </summary>
        DTE2 app;
        /// <summary>
        /// This add-in's own object. AddNamedCommand2 needs it to own the commands, and Exec passes
        /// it on to the handlers.
        /// </summary>
        AddIn addIn;

        /// <summary>
        /// Signature of the local helper in OnConnection, whose anonymous body captures commands,
        /// contextGUIDS and cguPopup from that method.
        /// </summary>
        private delegate void AddMenuItemFunc(string cmdName, string cmdText, string cmdStatusText, int icon);

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // Both fields are assigned before the mode check, so they are set in every connect
            // mode, not only UI setup, and Exec can use them later.
            app = (DTE2)application;
            addIn = (AddIn)addInInst;
            // Commands and menu controls are created only in the UI setup mode; in every other
            // mode the method just stores the two fields.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup)
            {
                // Empty context GUID array, passed by reference to every AddNamedCommand2 call.
                object[] contextGUIDS = new object[] { };

                Commands2 commands = (Commands2)app.Commands;

                try
                {
                    CommandBars cmdBars = app.CommandBars as CommandBars;
                    // If the host exposes no command bars, nothing is registered at all.
                    if (cmdBars == null)
                    {
                        return;
                    }
                    // Name lookup chain: the "Context Menus" bar, its "Project and Solution
                    // Context Menus" popup, then the "Item" popup shown for a project item.
                    CommandBar cmdBarContextMenus = cmdBars["Context Menus"];
                    CommandBarControl cmdBarControl = cmdBarContextMenus.Controls["Project and Solution Context Menus"];
                    CommandBarControl cmdItem = ((CommandBarPopup)cmdBarControl).Controls["Item"];
                    if (cmdItem == null)
                    {
                        return;
                    }
                    // Adds a new popup at position 1, the top of the Item menu, with Missing.Value
                    // for the id and parameter; the last argument marks the control as temporary.
                    CommandBarPopup cguPopup = ((CommandBarPopup)cmdItem).Controls.Add(MsoControlType.msoControlPopup, System.Reflection.Missing.Value, System.Reflection.Missing.Value, 1, true) as CommandBarPopup;
                    // If the new control is not a popup, the caption is skipped and the commands
                    // below are still registered but placed on no menu.
                    if (cguPopup != null) cguPopup.Caption = "Code Generation";
                    if (cguPopup != null) cguPopup.TooltipText = "Code generation utility commands.";

                    // Registers one command, named after the add-in's class plus cmdName, which is
                    // why Exec and QueryStatus compare against "CodeGenUtils.Connect." plus the
                    // name. Passing true for the button flag makes icon an index into the built-in
                    // Office icon set.
                    AddMenuItemFunc AddMenuItem = delegate(string cmdName, string cmdText, string cmdStatusText, int icon)
                    {
                        Command command = commands.AddNamedCommand2(addIn, cmdName, cmdText, cmdStatusText, true, icon, ref contextGUIDS, (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled, (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
                        // Every control is inserted at position 1, so each new entry pushes the
                        // earlier ones down. The final menu order is the reverse of the calls
                        // below, with Inject Text on top and Open Containing Folder at the bottom.
                        if (cguPopup != null) command.AddControl(cguPopup.CommandBar, 1);
                    };
                    // All calls share the one try block, so if any call throws, the calls after it
                    // are skipped and later commands stay unregistered.
                    AddMenuItem("OpenContainingFolder", "Open Containing Folder", "Opens the folder containing selected files.", 23);
                    AddMenuItem("ApplyXsltTransform", "Apply XSLT Transform", "Apply an XSLT transformation to selected file.", 173);
                    AddMenuItem("ApplyXQueryTransform", "Apply XQuery Transform", "Apply an XQuery transformation to selected file.", 173);
                    AddMenuItem("RemoveCodeBehind", "Remove All Code-Behind Files", "Removes all code-behind files of selected project items.", 232);
                    AddMenuItem("AddCodeBehind", "Add Code-Behind File", "Add a code-behind to the selected file.", 248);
                    AddMenuItem("MergeFiles", "Merge Files", "Merges several files according to an XML specification file.", 235);
                    AddMenuItem("Inject", "Inject Text", "Injects text from files into delimited locations.", 237);
                }
                catch (System.ArgumentException)
                {
                   
                    //If we are here, then the exception is probably because a command with that name
                    //  already exists. If so there is no need to recreate the command and we can 
                    //  safely ignore the exception.
                }
                catch (Exception ex)
                {
                    // Other failures are shown to the user and not rethrown, so the add-in still
                    // loads.
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
        }

        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref Array custom)
        {
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>
        /// Handles only the DoDefault option; for any other option or an unknown name, Handled
        /// stays false and nothing runs.
        /// </summary>
        public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled)
        {
            Handled = false;
            if (ExecuteOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                switch (CmdName)
                {
                    case "CodeGenUtils.Connect.CodeGenUtils":
                        Handled = true;
                        break;
                    case "CodeGenUtils.Connect.OpenContainingFolder":
                        Handled = true;
					    Methods.OpenContainingFolder(app);
                        break;
                    case "CodeGenUtils.Connect.ApplyXQueryTransform":
                        Handled = true;
				        // Saving first makes the transform read what the editor shows rather than
				        // a stale copy on disk.
				        app.ExecuteCommand("File.SaveAll", string.Empty);
                        Methods.ApplyXQueryTransform(app, addIn);
                        break;
                    case "CodeGenUtils.Connect.ApplyXsltTransform":
                        Handled = true;
				        app.ExecuteCommand("File.SaveAll", string.Empty);
                        Methods.ApplyXsltTransform(app, addIn);
                        break;
    
				    case "CodeGenUtils.Connect.MergeFiles":
                        Handled = true;
					    // The finally block runs MergeFiles even if the save command throws; the
					    // exception then still leaves Exec after MergeFiles returns.
					    try 
					    {
						    app.ExecuteCommand("File.SaveAll", string.Empty);
					    }
					    finally
					    {
						    Methods.MergeFiles(app, addIn);
					    }
                        break;
                    case "CodeGenUtils.Connect.Inject":
					    Handled = true;
					    // No save precedes this call, so edits not yet saved to the spec or target
					    // files are not seen by it.
					    Methods.Inject(app, addIn);
					    break;
    
                    case "CodeGenUtils.Connect.RemoveCodeBehind":
                        Handled = true;
					    // As with MergeFiles, the removal runs whether or not the save succeeds.
					    try 
					    {
						    app.ExecuteCommand("File.SaveAll", string.Empty);
					    }
					    finally
					    {
						    Methods.RemoveCodeBehind(app, addIn);
					    }
                        break;

                    case "CodeGenUtils.Connect.AddCodeBehind":
                        Handled = true;
                        // Each selected item gets its own dialog; cancelling skips only that item.
                        foreach (SelectedItem si in app.DTE.SelectedItems)
                        {
                            QueryForm qf = new QueryForm();
                            if (qf.ShowDialog() == DialogResult.OK)
                            {
                                ProjectItem selectedPrjItem = si.ProjectItem;
                                string codeBehindPath;
                                // A name that is an existing file, a relative one being resolved
                                // against the process's current directory, is used as it stands.
                                if (File.Exists(qf.FileName))
                                {
                                    codeBehindPath = qf.FileName;
                                }
                                else
                                {
                                    string selectedFilePath = selectedPrjItem.FileNames[0];
                                    // Otherwise the name is put beside the selected file. For
                                    // example, with "C:\p\Form.xml" and "Form.xml.cs", this gives
                                    // "C:\p\Form.xml.cs".
                                    codeBehindPath = selectedFilePath.Replace(Path.GetFileName(selectedFilePath), qf.FileName);
                                    // Creates an empty file and disposes the returned stream at
                                    // once, so the handle is closed before the project adds the
                                    // file.
                                    File.Create(codeBehindPath).Dispose();
                                }
                                // Adding under the selected item's own ProjectItems nests the new
                                // file as its child, which is the kind of item RemoveCodeBehind
                                // deletes.
                                selectedPrjItem.ProjectItems.AddFromFile(codeBehindPath);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The seven registered names are always reported as supported and enabled, whatever is
        /// selected. Other names leave StatusOption untouched, and CommandText is never set.
        /// </summary>
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus StatusOption, ref object CommandText)
        {
            if (commandName == "CodeGenUtils.Connect.ApplyXQueryTransform" ||
                commandName == "CodeGenUtils.Connect.AddCodeBehind" ||
                commandName == "CodeGenUtils.Connect.OpenContainingFolder" ||
                commandName == "CodeGenUtils.Connect.MergeFiles" ||
                commandName == "CodeGenUtils.Connect.RemoveCodeBehind" ||
                commandName == "CodeGenUtils.Connect.Inject" ||
                commandName == "CodeGenUtils.Connect.ApplyXsltTransform")
            {
                StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        /// <summary>
        /// For each selected item, removes every child project item and deletes its file. An error
        /// is reported for that selection only, and the loop goes on with the next one.
        /// </summary>
        internal static void RemoveCodeBehind(DTE2 app, AddIn addIn)
        {
            foreach (SelectedItem si in app.SelectedItems)
            {
                try
                {
                    //the self-nest repetitive code-gen creates child files for single selection.
                    //so the selected item will be always the parent file and child files can be found below...
                    if (si.ProjectItem.ProjectItems.Count > 0)
                    {
                        // ToList takes a snapshot because Remove changes the collection that would
                        // otherwise be enumerated.
                        foreach (ProjectItem pi in si.ProjectItem.ProjectItems.Cast<ProjectItem>().ToList())
                        {
                            // The path is read before Remove so it is still known for the delete
                            // below.
                            string toRemovePath = pi.FileNames[0];
                            pi.Remove();
                            //unlike removal by project items, dependentupon files are not deleted...
                            if (File.Exists(toRemovePath))
                            {
                                File.Delete(toRemovePath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Each selected item is read as a spec file shaped as an injects root with inject
        /// children. The destination is reread for each inject element, so later elements see what
        /// earlier ones wrote. An error stops the rest of that spec, and processing moves on to the
        /// next selected item.
        /// </summary>
        internal static void Inject(DTE2 app, AddIn addIn)
        {
            // Only the presence of these attributes is checked; empty values pass.
            string[] requiredAttributes = new string[] { "src", "dst", "start", "end" };

            foreach (SelectedItem si in app.SelectedItems)
            {
                try
                {
                    string injectFile = si.ProjectItem.FileNames[0];
                    XElement inject = XElement.Load(injectFile);
                    // The name is compared without a namespace, so a root element in an XML
                    // namespace is rejected.
                    if (inject.Name != "injects") throw new ApplicationException(string.Format("The file '{0}' does not have an <injects> element.", injectFile));
                    foreach (XElement item in inject.Elements("inject"))
                    {
                        foreach (string attrib in requiredAttributes)
                        {
                            if (item.Attribute(attrib) == null)
                            {
                                throw new ApplicationException(string.Format("Tag is missing a '{0}' attribute.", attrib));
                            }
                        }

                        // Relative src and dst values are resolved against the spec file's folder.
                        // For example, with spec "C:\p\gen\inj.xml" and src "part.txt", the source
                        // is "C:\p\gen\part.txt". Path.Combine keeps an absolute value as given.
                        string root = injectFile.Substring(0, injectFile.LastIndexOf('\\'));
                        if (item.Attribute("src") == null) throw new ArgumentException("The 'src' attribute was not found or has no value.");
                        if (item.Attribute("dst") == null) throw new ArgumentException("The 'dst' attribute was not found or has no value.");
                        string srcPath = Path.Combine(root, item.Attribute("src").Value);
                        string dstPath = Path.Combine(root, item.Attribute("dst").Value);

                        if (!File.Exists(srcPath)) throw new ApplicationException(string.Format("The source file '{0}' was not found.", srcPath));
                        if (!File.Exists(dstPath)) throw new ApplicationException(string.Format("The destination file '{0}' was not found.", dstPath));
                        // This is an ordinal string comparison, so two different spellings of one
                        // path are not caught.
                        if (srcPath == dstPath) throw new ApplicationException("Source and destination cannot equal the same value.");

                        string[] src = File.ReadAllLines(srcPath);
                        if (src.Length == 0) throw new ApplicationException(string.Format("Source file '{0}' is empty.", srcPath));

                        string[] dst = File.ReadAllLines(dstPath);
                        if (dst.Length == 0) throw new ApplicationException(string.Format("Target file '{0}' is empty.", dstPath));

                        // Markers are trimmed, and lines are trimmed before comparing, so
                        // indentation never affects a match.
                        string start = item.Attribute("start").Value.Trim();
                        string end = item.Attribute("end").Value.Trim();

                        // A marker must match a whole line, indentation aside, as the loop below
                        // matches it.
                        int startAt = Array.FindIndex(dst, line => line.Trim() == start);
                        if (startAt == -1) throw new ApplicationException(string.Format("Start marker '{0}' not found in '{1}'.", start, dstPath));

                        // FindIndex finds the first occurrence, so the first end marker must come
                        // after the first start marker.
                        int endAt = Array.FindIndex(dst, line => line.Trim() == end);
                        if (endAt == -1) throw new ApplicationException(string.Format("End marker '{0}' not found in '{1}'.", end, dstPath));

                        if (endAt <= startAt) throw new ApplicationException(string.Format("End marker must appear before start marker in '{0}'.", dstPath));

                        // Rebuilds the destination. Each marker line is kept, each start marker is
                        // followed by every source line, and the old lines between the markers are
                        // dropped. For example, dst a, //S, old, //E, b with src x, y gives a,
                        // //S, x, y, //E, b. Running it again gives the same result.
                        StringBuilder sb = new StringBuilder();
                        bool generated = false;

                        foreach (string line in dst)
                        {
                            if (line.Trim() == start)
                            {
                                sb.AppendLine(line);
                                foreach (string srcline in src)
                                {
                                    sb.AppendLine(srcline);
                                }
                                // While this flag is set, lines are skipped until an end marker
                                // clears it. Every start marker that appears gets the source
                                // inserted, not only the first.
                                generated = true;
                            }
                            else if (line.Trim() == end)
                            {
                                sb.AppendLine(line);
                                generated = false;
                            }
                            else
                            {
                                if (!generated) sb.AppendLine(line);
                            }
                        }

                        try
                        {
                            // AppendLine uses Environment.NewLine, so the rewritten file takes
                            // that line ending throughout and always ends with a newline.
                            File.Delete(dstPath);
                            File.WriteAllText(dstPath, sb.ToString());
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            // An access error is reported for this element only, and the loop
                            // continues with the next inject element. Any other exception reaches
                            // the outer catch and ends this spec.
                            MessageBox.Show(string.Format("The file '{0}' could not be altered. If it is under source control, check it out before changing it.{1}{2}", dstPath, Environment.NewLine, ex.Message));
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Shows the first error of this spec file. Elements already written stay
                    // changed.
                    MessageBox.Show(ex.Message);
                }
            }
        }
    }
}
