using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using VisualStudio;
using Xunit;

// The message boxes of all tests share Application.OpenForms, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeGenUtils.Tests
{
    /// <summary>
    /// A small project in a temporary folder, run through the Visual Studio stand-in as devenv.exe
    /// runs it. The dialogs and message boxes that a command opens are answered and recorded.
    /// </summary>
    sealed class TestProject : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string projectFile;
        private readonly List<Form> answered = new List<Form>();

        /// <summary>Items as "Name" or "Name>Parent" for one nested under Parent.</summary>
        public TestProject(params string[] items)
        {
            Directory.CreateDirectory(folder);
            projectFile = Path.Combine(folder, "Test.csproj");
            new XDocument(new XElement("Project",
                new XElement("PropertyGroup", new XElement("RootNamespace", "Shop")),
                new XElement("ItemGroup", items.Select(i => i.Split('>')).Select(i => new XElement("None",
                    new XAttribute("Include", i[0]), i.Length > 1 ? new XElement("DependentUpon", i[1]) : null))))).Save(projectFile);
        }

        /// <summary>"caption: text" of each message box or dialog, in order.</summary>
        public List<string> Boxes { get; } = new List<string>();

        /// <summary>What is typed into the file name dialog before OK; null closes it without OK.</summary>
        public string Typed { get; set; }

        public string Folder => folder;

        public string this[string name]
        {
            get { return File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : null; }
            set { File.WriteAllText(Path.Combine(folder, name), value); }
        }

        /// <summary>The names of the items nested under parent in the project file.</summary>
        public IEnumerable<string> Children(string parent)
        {
            return XDocument.Load(projectFile).Descendants("DependentUpon").Where(d => d.Value == parent).Select(d => d.Parent.Attribute("Include").Value);
        }

        public IEnumerable<string> Run(string command, params string[] files)
        {
            var host = new Host(projectFile);
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) => Answer();
            timer.Start();
            try
            {
                host.Run(command, files);
            }
            finally
            {
                timer.Stop();
                host.Close();
            }
            return Boxes;
        }

        private void Answer()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Except(answered).ToList())
            {
                answered.Add(form);
                // Mono's message box keeps its text in this field.
                var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                Boxes.Add(form.Text + ": " + text);
                var box = Controls(form).OfType<TextBox>().FirstOrDefault();
                if (box != null && Typed != null)
                {
                    box.Focus();
                    box.Text = Typed;
                    Controls(form).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                }
                else
                {
                    form.Close();
                }
            }
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
