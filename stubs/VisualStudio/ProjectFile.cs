// Part of the stand-in for Visual Studio: a project read from an MSBuild project file. It stands
// for Project; Item for ProjectItem and SelectedItem, Children for ProjectItems, Setting for
// Property. File names go out in Windows form ('\' for '/') and come back in either form.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EnvDTE;

namespace VisualStudio
{
    public class ProjectFile
    {
        private readonly XDocument document;
        private readonly string folder;
        private readonly List<Item> items = new List<Item>();

        public ProjectFile(string path)
        {
            FullName = Path.GetFullPath(path);
            folder = Path.GetDirectoryName(FullName);
            document = XDocument.Load(FullName);
            foreach (var element in document.Root.Elements(Name("ItemGroup")).Elements().Where(e => e.Attribute("Include") != null))
                items.Add(new Item(this, element, Path.GetFullPath(Path.Combine(folder, Local(element.Attribute("Include").Value)))));
            foreach (var item in items)
            {
                var dependentUpon = item.Element.Element(Name("DependentUpon"));
                if (dependentUpon != null)
                    item.Parent = Find(Path.Combine(Path.GetDirectoryName(item.Path), Local(dependentUpon.Value)));
                if (item.Parent != null)
                    item.Parent.Children.Add(item);
            }
        }

        public string FullName { get; }

        public IEnumerable<Item> TopItems => items.Where(i => i.Parent == null);

        public List<object> Properties
        {
            get
            {
                var rootNamespace = document.Root.Elements(Name("PropertyGroup")).Elements(Name("RootNamespace")).FirstOrDefault();
                // Only DefaultNamespace is offered, from the first RootNamespace or empty where
                // none is set, while Visual Studio's Project.Properties holds many more.
                return new List<object> { Proxy.Of<Property>(new Setting("DefaultNamespace", rootNamespace?.Value ?? "")) };
            }
        }

        public Item Find(string path)
        {
            path = Path.GetFullPath(Path.Combine(folder, Local(path)));
            return items.FirstOrDefault(i => i.Path == path);
        }

        public void Save()
        {
            document.Save(FullName);
        }

        internal Item Add(string path, Item parent)
        {
            var element = new XElement(Name(path.EndsWith(".cs") ? "Compile" : "None"),
                new XAttribute("Include", Relative(folder, path)),
                new XElement(Name("DependentUpon"), Relative(Path.GetDirectoryName(path), parent.Path)));
            parent.Element.Parent.Add(element);
            var item = new Item(this, element, path) { Parent = parent };
            parent.Children.Add(item);
            items.Add(item);
            return item;
        }

        internal void Remove(Item item)
        {
            item.Element.Remove();
            item.Parent?.Children.Remove(item);
            items.Remove(item);
        }

        private XName Name(string localName)
        {
            return document.Root.Name.Namespace + localName;
        }

        private static string Relative(string folder, string path)
        {
            return (path.StartsWith(folder + "/") ? path.Substring(folder.Length + 1) : path).Replace('/', '\\');
        }

        public static string Local(string fileName)
        {
            return fileName.Replace('\\', '/');
        }

        public static string Windows(string fileName)
        {
            return fileName.Replace('/', '\\');
        }
    }

    public class Item
    {
        private readonly ProjectFile project;

        internal Item(ProjectFile project, XElement element, string path)
        {
            this.project = project;
            Element = element;
            Path = path;
        }

        internal XElement Element { get; }

        public string Path { get; }

        public string Include => Element.Attribute("Include").Value;

        public Item Parent { get; internal set; }

        public List<Item> Children { get; } = new List<Item>();

        // As a SelectedItem, the item selected is the project item itself.
        public Item ProjectItem => this;

        public Children ProjectItems => new Children(project, this);

        public ProjectFile ContainingProject => project;

        /// <summary>
        /// The index is ignored and the one path is always returned, where Visual Studio gives the
        /// file at that one-based index.
        /// </summary>
        public string FileNames(short index)
        {
            return ProjectFile.Windows(Path);
        }

        public void Remove()
        {
            project.Remove(this);
        }
    }

    public class Children
    {
        private readonly ProjectFile project;
        private readonly Item parent;

        internal Children(ProjectFile project, Item parent)
        {
            this.project = project;
            this.parent = parent;
        }

        public int Count => parent.Children.Count;

        // Walks the live list by index, as Visual Studio does, so that removing an item while
        // walking them skips the one after it.
        public IEnumerator<ProjectItem> GetEnumerator()
        {
            for (int i = 0; i < parent.Children.Count; i++)
                yield return Proxy.Of<ProjectItem>(parent.Children[i]);
        }

        public Item AddFromFile(string fileName)
        {
            string path = System.IO.Path.GetFullPath(ProjectFile.Local(fileName));
            return project.Find(path) ?? project.Add(path, parent);
        }
    }

    public class Setting
    {
        public Setting(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
