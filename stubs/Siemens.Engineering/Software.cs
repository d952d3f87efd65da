// Stand-in for TIA Portal Openness V14 SP1 (Siemens.Engineering): devices, PLC software and its groups,
// whose imports keep only what names an object (name, and for a block its type, number and language).
using System;
using System.IO;
using System.Text;
using System.Xml;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering
{
    public class GroupComposition<T> : Composition<T> where T : EngineeringObject, new()
    {
        internal GroupComposition(XmlElement parent) : base(parent, "Group")
        {
        }

        public T Create(string name)
        {
            return Add(name);
        }
    }

    public class ImportComposition<T> : Composition<T> where T : EngineeringObject, new()
    {
        private string DocumentType;
        private string[] KeptAttributes;

        internal ImportComposition(XmlElement parent, string path, string documentType, params string[] keptAttributes) : base(parent, path)
        {
            DocumentType = documentType;
            KeptAttributes = keptAttributes;
        }

        /// <summary>
        /// This stub's Import returns nothing; the Openness Import returns the list of imported
        /// objects.
        /// </summary>
        public void Import(FileInfo path, ImportOptions importOptions)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path.FullName);
            XmlElement source = null;
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node.Name.StartsWith(DocumentType))
                {
                    source = node as XmlElement;
                }
            }
            XmlNode name = source == null ? null : source.SelectSingleNode("AttributeList/Name");
            if (document.DocumentElement.Name != "Document" || name == null)
            {
                throw new InvalidOperationException(path.Name + " is not a " + DocumentType + " document");
            }

            XmlElement element = Parent.OwnerDocument.CreateElement(Path);
            element.SetAttribute("Name", name.InnerText);
            if (source.Name.Length > DocumentType.Length)
            {
                element.SetAttribute("Type", source.Name.Substring(DocumentType.Length));
            }
            foreach (string attribute in KeptAttributes)
            {
                XmlNode value = source.SelectSingleNode("AttributeList/" + attribute);
                if (value != null)
                {
                    element.SetAttribute(attribute, value.InnerText);
                }
            }

            T existing = Find(name.InnerText);
            if (existing == null)
            {
                Parent.AppendChild(element);
            }
            else if (importOptions == ImportOptions.Override)
            {
                Parent.ReplaceChild(element, existing.Element);
            }
            else
            {
                throw new InvalidOperationException(name.InnerText + " exists already");
            }
        }
    }
}

namespace Siemens.Engineering.HW
{
    public class Device : EngineeringObject
    {
        public Composition<DeviceItem> DeviceItems
        {
            get { return new Composition<DeviceItem>(Element, "DeviceItem"); }
        }
    }

    public class DeviceItem : EngineeringObject
    {
        /// <summary>
        /// This stub serves only SoftwareContainer, and only for an item with a PlcSoftware
        /// element; any other service type gives null, while Openness offers further services on
        /// device items.
        /// </summary>
        public T GetService<T>() where T : class
        {
            XmlElement software = Element["PlcSoftware"];
            if (software == null || typeof(T) != typeof(SoftwareContainer))
            {
                return null;
            }
            return new SoftwareContainer(new PlcSoftware { Element = software }) as T;
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public class SoftwareContainer
    {
        internal SoftwareContainer(Software software)
        {
            Software = software;
        }

        public Software Software { get; private set; }
    }
}

namespace Siemens.Engineering.SW
{
    public class Software : EngineeringObject
    {
    }

    public class PlcSoftware : Software
    {
        public PlcBlockSystemGroup BlockGroup
        {
            get { return new PlcBlockSystemGroup { Element = Element["BlockGroup"], Parent = this }; }
        }

        public PlcTagTableSystemGroup TagTableGroup
        {
            get { return new PlcTagTableSystemGroup { Element = Element["TagTableGroup"] }; }
        }

        public PlcTypeSystemGroup TypeGroup
        {
            get { return new PlcTypeSystemGroup { Element = Element["TypeGroup"] }; }
        }

        public PlcExternalSourceSystemGroup ExternalSourceGroup
        {
            get { return new PlcExternalSourceSystemGroup { Element = Element["ExternalSourceGroup"] }; }
        }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public class PlcBlockGroup : EngineeringObject
    {
        public GroupComposition<PlcBlockUserGroup> Groups
        {
            get { return new GroupComposition<PlcBlockUserGroup>(Element); }
        }

        public ImportComposition<PlcBlock> Blocks
        {
            get { return new ImportComposition<PlcBlock>(Element, "Block", "SW.Blocks.", "Number", "ProgrammingLanguage"); }
        }
    }

    public class PlcBlockSystemGroup : PlcBlockGroup
    {
        public object Parent;
    }

    public class PlcBlockUserGroup : PlcBlockGroup
    {
    }

    public class PlcBlock : EngineeringObject
    {
        public void Delete()
        {
            Element.ParentNode.RemoveChild(Element);
        }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public class PlcTagTableGroup : EngineeringObject
    {
        public GroupComposition<PlcTagTableUserGroup> Groups
        {
            get { return new GroupComposition<PlcTagTableUserGroup>(Element); }
        }

        public ImportComposition<PlcTagTable> TagTables
        {
            get { return new ImportComposition<PlcTagTable>(Element, "TagTable", "SW.Tags.PlcTagTable"); }
        }
    }

    public class PlcTagTableSystemGroup : PlcTagTableGroup
    {
    }

    public class PlcTagTableUserGroup : PlcTagTableGroup
    {
    }

    public class PlcTagTable : EngineeringObject
    {
    }
}

namespace Siemens.Engineering.SW.Types
{
    public class PlcTypeGroup : EngineeringObject
    {
        public GroupComposition<PlcTypeUserGroup> Groups
        {
            get { return new GroupComposition<PlcTypeUserGroup>(Element); }
        }

        public ImportComposition<PlcType> Types
        {
            get { return new ImportComposition<PlcType>(Element, "Type", "SW.Types.PlcStruct"); }
        }
    }

    public class PlcTypeSystemGroup : PlcTypeGroup
    {
    }

    public class PlcTypeUserGroup : PlcTypeGroup
    {
    }

    public class PlcType : EngineeringObject
    {
    }
}

namespace Siemens.Engineering.SW.ExternalSources
{
    public class PlcExternalSourceSystemGroup : EngineeringObject
    {
        public PlcExternalSourceComposition ExternalSources
        {
            get { return new PlcExternalSourceComposition(Element); }
        }
    }

    public class PlcExternalSourceComposition : Composition<PlcExternalSource>
    {
        internal PlcExternalSourceComposition(XmlElement parent) : base(parent, "ExternalSource")
        {
        }

        public PlcExternalSource CreateFromFile(string name, string path)
        {
            PlcExternalSource source = Add(name);
            source.Element.InnerText = File.ReadAllText(path, Encoding.GetEncoding("ISO-8859-1"));
            return source;
        }
    }

    public class PlcExternalSource : EngineeringObject
    {
        public void Delete()
        {
            Element.ParentNode.RemoveChild(Element);
        }
    }
}
