/*
 * One exported file to import: where it goes, its XML and optional SCL paths, and the names it
 * depends on.
 */
using System.Collections.Generic;
using System.IO;

namespace GenericUnits.CodeProcessors
{
    public class Unit
    {
        public object RootFolder;
        public string[] FoldersHierarchy;
        public string XmlFilePath;
        public string SclFilePath;
        public List<string> Dependencies;

        /// <summary>
        /// Other units' dependencies refer to this name, e.g. FB_Conveyor for a file named
        /// FB_Conveyor.xml.
        /// </summary>
        public string Name
        {
            get { return Path.GetFileNameWithoutExtension(XmlFilePath); }
        }

        public string ExportPath
        {
            get { return string.Join("/", FoldersHierarchy); }
        }
    }
}
