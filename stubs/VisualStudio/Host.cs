// Part of the stand-in for Visual Studio: loads the add-ins whose .AddIn files lie beside it, as
// Visual Studio does on its UI setup pass, and runs their commands on items of one project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VisualStudio
{
    public class Host
    {
        private static readonly XNamespace AddInNamespace = "http://schemas.microsoft.com/AutomationExtensibility";
        private readonly Ide ide;
        private readonly List<Plugin> plugins = new List<Plugin>();

        public Host(string projectPath)
        {
            Project = new ProjectFile(projectPath);
            ide = new Ide(Project);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string addInFile in Directory.GetFiles(folder, "*.AddIn"))
                Connect(folder, XDocument.Load(addInFile).Root.Element(AddInNamespace + "Addin"));
        }

        public ProjectFile Project { get; }

        private void Connect(string folder, XElement addIn)
        {
            Func<string, string> value = name => addIn.Element(AddInNamespace + name).Value;
            var assembly = Assembly.LoadFrom(Path.Combine(folder, value("Assembly")));
            var plugin = new Plugin
            {
                ProgID = value("FullClassName"),
                Object = assembly.CreateInstance(value("FullClassName")),
            };
            plugins.Add(plugin);
            Array custom = new object[0];
            ((IDTExtensibility2)plugin.Object).OnConnection(Proxy.Of<DTE2>(ide), ext_ConnectMode.ext_cm_UISetup, Proxy.Of<AddIn>(plugin), ref custom);
        }

        /// <summary>The captions of the Code Generation submenu of an item's context menu, in menu order.</summary>
        public IEnumerable<string> Menu()
        {
            var item = ide.Bars.Item("Context Menus").Item("Project and Solution Context Menus").Item("Item");
            var codeGeneration = item.Item("Code Generation");
            return codeGeneration == null ? Enumerable.Empty<string>() : codeGeneration.Controls.Select(c => c.Caption);
        }

        /// <summary>
        /// What the add-in's QueryStatus answers for the command of that name (without the ProgID),
        /// or null where no add-in registered it.
        /// </summary>
        public vsCommandStatus? Status(string commandName)
        {
            return Status(Find(commandName));
        }

        private static vsCommandStatus? Status(NamedCommand command)
        {
            if (command == null)
                return null;
            var status = vsCommandStatus.vsCommandStatusUnsupported;
            object commandText = null;
            ((IDTCommandTarget)command.Owner.Object).QueryStatus(command.Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref commandText);
            return status;
        }

        /// <summary>
        /// Selects the files (relative to the project's folder) and runs the command where it is
        /// enabled. Returns its status, null where there is no such command.
        /// </summary>
        public vsCommandStatus? Run(string commandName, params string[] files)
        {
            ide.Selection = files.Select(f => Project.Find(f) ?? throw new ArgumentException(string.Format("'{0}' is not an item of the project.", f))).ToList();
            var command = Find(commandName);
            var status = Status(command);
            if (status.HasValue && status.Value.HasFlag(vsCommandStatus.vsCommandStatusEnabled))
            {
                object variantIn = null, variantOut = null;
                bool handled = false;
                ((IDTCommandTarget)command.Owner.Object).Exec(command.Name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
            }
            return status;
        }

        /// <summary>Writes the project file and unloads the add-ins.</summary>
        public void Close()
        {
            Project.Save();
            Array custom = new object[0];
            foreach (var plugin in plugins)
                ((IDTExtensibility2)plugin.Object).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        private NamedCommand Find(string commandName)
        {
            return ide.Commands.All.FirstOrDefault(c => c.Name == c.Owner.ProgID + "." + commandName);
        }
    }
}
