// Stand-in for TIA Portal Openness V14 SP1 (Siemens.Engineering): not TIA Portal, a plain replacement
// in which a project is a small XML file and every object a view on one of its elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Siemens.Engineering
{
    public enum TiaPortalMode
    {
        WithoutUserInterface,
        WithUserInterface
    }

    public enum ImportOptions
    {
        None,
        Override
    }

    public class TiaPortal : IDisposable
    {
        /// <summary>
        /// This stub ignores the mode; the Openness TiaPortal starts a TIA Portal instance with or
        /// without its user interface.
        /// </summary>
        public TiaPortal(TiaPortalMode mode)
        {
            Projects = new ProjectComposition();
        }

        public ProjectComposition Projects { get; private set; }

        /// <summary>
        /// Here Dispose only drops the project list, whereas the Openness TiaPortal ends the TIA
        /// Portal instance it started.
        /// </summary>
        public void Dispose()
        {
            Projects = null;
        }
    }

    public class ProjectComposition
    {
        public Project Open(FileInfo path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path.FullName);
            return new Project(document, path.FullName);
        }
    }

    public class Project
    {
        private XmlDocument Document;
        private string FilePath;

        internal Project(XmlDocument document, string filePath)
        {
            Document = document;
            FilePath = filePath;
        }

        public LanguageSettings LanguageSettings
        {
            get { return new LanguageSettings(Document.DocumentElement); }
        }

        public Composition<HW.Device> Devices
        {
            get { return new Composition<HW.Device>(Document.DocumentElement, "Device"); }
        }

        public void Save()
        {
            Document.Save(FilePath);
        }

        public void Close()
        {
            Document = null;
        }
    }

    public class LanguageSettings
    {
        internal LanguageSettings(XmlElement project)
        {
            ActiveLanguages = new LanguageComposition(project, "Language[@Active='true']");
            Languages = new LanguageComposition(project, "Language");
        }

        public LanguageComposition ActiveLanguages { get; private set; }

        public LanguageComposition Languages { get; private set; }
    }

    public class Language : EngineeringObject
    {
    }

    public class LanguageComposition : Composition<Language>
    {
        internal LanguageComposition(XmlElement parent, string path) : base(parent, path)
        {
        }

        public Language Find(CultureInfo culture)
        {
            return Find(culture.Name);
        }

        public void Add(Language language)
        {
            language.Element.SetAttribute("Active", "true");
        }
    }

    public class EngineeringObject
    {
        internal XmlElement Element;

        public string Name
        {
            get { return Element.GetAttribute("Name"); }
        }
    }

    public class Composition<T> : IEnumerable<T> where T : EngineeringObject, new()
    {
        internal XmlElement Parent;
        internal string Path;

        internal Composition(XmlElement parent, string path)
        {
            Parent = parent;
            Path = path;
        }

        public T Find(string name)
        {
            foreach (T item in this)
            {
                if (item.Name == name)
                {
                    return item;
                }
            }
            return null;
        }

        internal T Add(string name)
        {
            XmlElement element = Parent.OwnerDocument.CreateElement(Path);
            element.SetAttribute("Name", name);
            Parent.AppendChild(element);
            return new T { Element = element };
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (XmlElement element in Parent.SelectNodes(Path))
            {
                yield return new T { Element = element };
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
