// Part of the stand-in for Visual Studio: the IDE's object model, only the members that the add-in
// calls. Ide stands for DTE and DTE2, CommandSet for Commands2, NamedCommand for Command, Menu for
// CommandBars, CommandBar, CommandBarControl and CommandBarPopup, Menus for CommandBarControls,
// Editor for Window and Document, Plugin for AddIn.
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace VisualStudio
{
    public class Ide
    {
        private readonly ProjectFile project;

        public Ide(ProjectFile project)
        {
            this.project = project;
        }

        public Menu Bars { get; } = new Menu(null, new Menu("Context Menus", new Menu("Project and Solution Context Menus", new Menu("Item"))));

        public CommandSet Commands { get; } = new CommandSet();

        public List<Item> Selection { get; set; } = new List<Item>();

        public Editor ActiveDocument { get; internal set; }

        public Ide DTE => this;

        public object CommandBars => Proxy.Of<CommandBars>(Bars);

        public List<object> SelectedItems => Selection.Select(Proxy.Of<SelectedItem>).ToList<object>();

        public void ExecuteCommand(string commandName, string commandArgs)
        {
            if (commandName == "File.SaveAll")
                project.Save();
            // There is no code editor, so Edit.FormatDocument leaves the text as it is.
            else if (commandName != "Edit.FormatDocument")
                throw new ArgumentException(string.Format("Command \"{0}\" is not available.", commandName));
        }

        // There is no code editor: the file's window only becomes the active document.
        public Editor OpenFile(string viewKind, string fileName)
        {
            return ActiveDocument = new Editor(this);
        }
    }

    public class Editor
    {
        private readonly Ide ide;

        internal Editor(Ide ide)
        {
            this.ide = ide;
        }

        public bool Visible { get; set; }

        // The file's text is never changed here, so there is nothing to save.
        public void Close(vsSaveChanges save)
        {
            if (ide.ActiveDocument == this)
                ide.ActiveDocument = null;
        }
    }

    public class Plugin
    {
        public string ProgID { get; set; }

        public object Object { get; set; }
    }

    public class CommandSet
    {
        public List<NamedCommand> All { get; } = new List<NamedCommand>();

        public NamedCommand AddNamedCommand2(AddIn addInInstance, string name, string buttonText, string tooltip, bool msoButton,
            object bitmap, ref object[] contextUIGUIDs, int vsCommandStatusValue, int commandStyleFlags, vsCommandControlType controlType)
        {
            var plugin = (Plugin)Proxy.Target(addInInstance);
            var command = new NamedCommand(plugin, plugin.ProgID + "." + name, buttonText);
            if (All.Any(c => c.Name == command.Name))
                throw new ArgumentException(string.Format("A command named '{0}' already exists.", command.Name));
            All.Add(command);
            return command;
        }
    }

    public class NamedCommand
    {
        internal NamedCommand(Plugin owner, string name, string buttonText)
        {
            Owner = owner;
            Name = name;
            ButtonText = buttonText;
        }

        public Plugin Owner { get; }

        public string Name { get; }

        public string ButtonText { get; }

        // Adds a button for this command at that position (1 is the top) of the bar.
        public object AddControl(object owner, int position)
        {
            var button = new Menu(ButtonText);
            ((Menu)Proxy.Target(owner)).Controls.Place(position, button);
            return Proxy.Of<CommandBarControl>(button);
        }
    }

    public class Menu
    {
        public Menu(string caption = null, params Menu[] controls)
        {
            Caption = caption;
            Controls.AddRange(controls);
        }

        public string Caption { get; set; }

        public string TooltipText { get; set; }

        public Menus Controls { get; } = new Menus();

        // A popup's own bar is the popup itself.
        public Menu CommandBar => this;

        public Menu Item(object caption)
        {
            return Controls.Item(caption);
        }
    }

    public class Menus : List<Menu>
    {
        public Menu Item(object caption)
        {
            return this.FirstOrDefault(m => m.Caption == (string)caption);
        }

        public void Place(object before, Menu control)
        {
            Insert(before is int ? Math.Min((int)before - 1, Count) : Count, control);
        }

        // Missing.Value, as a caller passes for an argument it leaves out, takes the default.
        public Menu Add(object type, object id = null, object parameter = null, object before = null, object temporary = null)
        {
            var control = new Menu();
            Place(before, control);
            return control;
        }
    }
}
