/*
 * Drives a headless TIA Portal Openness session that loads exported XML units into a project. It
 * opens the project, collects the PlcSoftware found on device items, and hands out the block, tag
 * table and type root groups that later come back as rootFolder in ImportImplementation. Each
 * import activates the languages named in the XML, walks or creates the nested user groups given
 * by the folder hierarchy, then imports with override. Blocks that have an SCL file go through an
 * external source plus a copy of the XML relabelled as LAD, and a failed block import leaves a
 * stub built from a resource template. OpenProjectImplementation must run before block imports
 * because it creates the stub list, and ListDevicesImplementation must run before
 * GetDeviceImplementation because it fills the list that is read by position.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

using GenericUnits.CodeProcessors;
using GenericUnits.Utils;
using Siemens.Engineering;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;

using Microsoft.Win32;

using GenericUnits.CodeImporters;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.ExternalSources;

namespace V14SP1Importer
{
    class Importer : GenericImporter
    {
        /// <summary>
        /// Portal session created in OpenProjectImplementation, then disposed and cleared in
        /// CloseProjectImplementation.
        /// </summary>
        private TiaPortal TiaInstance;
        /// <summary>
        /// Filled by ListDevicesImplementation in device, then device item order.
        /// GetDeviceImplementation reads it by index, so a position must come from the latest
        /// listing.
        /// </summary>
        List<PlcSoftware> RealDevices;
        /// <summary>
        /// XML paths that already got a stub. The list is recreated for each opened project, so
        /// without force a file gets at most one stub per session.
        /// </summary>
        List<string> GeneratedStubs;

        /// <summary>
        /// GeneratedStubs stays null until OpenProjectImplementation runs, so GenerateBlockStub
        /// cannot run before a project is open.
        /// </summary>
        public Importer()
        {
            TiaInstance = null;
            RealDevices = null;
        }
        /// <summary>
        /// The three root getters expect the object from GetDeviceImplementation. For any other
        /// object the cast gives null and the property access throws NullReferenceException.
        /// </summary>
        protected override Object GetCodeRootFolderImplementation(object deviceInstance)
        {
            PlcSoftware plc = deviceInstance as PlcSoftware;
            return plc.BlockGroup;
        }

        protected override Object GetTagTablesRootFolderImplementation(object deviceInstance)
        {
            PlcSoftware plc = deviceInstance as PlcSoftware;
            return plc.TagTableGroup;
        }

        protected override Object GetUDTRootFolderImplementation(object deviceInstance)
        {
            PlcSoftware plc = deviceInstance as PlcSoftware;
            return plc.TypeGroup;
        }

        /// <summary>
        /// Activates every language named in the XML's &lt;Culture&gt; elements. The file is read
        /// as ASCII and only the five characters after each tag are taken:
        /// "&lt;Culture&gt;en-US&lt;/Culture&gt;" gives "en-US", while a value such as "fr" gives
        /// "fr&lt;/C", which has no hyphen and is skipped.
        /// </summary>
        private void HandleCultures(string xmlFileName)
        {
            List<String> cultures = new List<string>();

            string xmlContent = File.ReadAllText(xmlFileName, Encoding.ASCII);
            int index = xmlContent.IndexOf("<Culture>", 0);
            string cultureName;
            // IndexOf returns -1 once no tag is left. A tag at position 0 would also end the loop.
            while (index > 0)
            {
                // Skips the nine characters of "<Culture>" so the substring starts at the value.
                index += 9;
                cultureName = xmlContent.Substring(index, 5);
                if (cultureName.Contains("-") && !cultures.Contains(cultureName))
                {
                    cultures.Add(cultureName);
                }
                // The search resumes at the value, past the tag just handled.
                index = xmlContent.IndexOf("<Culture>", index);
            }

            Project projectInstance = ProjectInstance as Project;
            foreach (string cultureString in cultures)
            {
                CultureInfo cultureInfo = CultureInfo.GetCultureInfoByIetfLanguageTag(cultureString);
                // Languages that are already active are left alone.
                // GetCultureInfoByIetfLanguageTag throws for a tag .NET does not know, which
                // aborts the whole import.
                if (projectInstance.LanguageSettings.ActiveLanguages.Find(cultureInfo) == null)
                {
                    projectInstance.LanguageSettings.ActiveLanguages.Add(projectInstance.LanguageSettings.Languages.Find(cultureInfo));
                    OutputFormatter.OutputInformation("Add culture " + cultureInfo.ToString() + " to the project");
                }
            }
        }

        /// <summary>
        /// Block header values kept as raw strings. Any field stays null if its element never
        /// appears on a line.
        /// </summary>
        protected class BlockInfo
        {
            public string Name;
            public string Type;
            public string Number;
            public string ProgrammingLanguage;
        }

        /// <summary>
        /// Scans line by line, and each line feeds at most one branch, checked in the order closing
        /// SW.Blocks tag, Name, Number, ProgrammingLanguage. A later match overwrites an earlier
        /// one, so the last matching line in the file sets each field.
        /// </summary>
        protected BlockInfo ExtractBlockInfo(string XmlPath)
        {
            BlockInfo info = new BlockInfo();
            using (StreamReader file = new StreamReader(XmlPath))
            {
                string line = null;
                while ((line = file.ReadLine()) != null)
                {
                    if (line.Contains("</SW.Blocks."))
                    {
                        // "</SW.Blocks.FB>" gives Type "FB". A line without a full match sets the
                        // field to an empty string rather than null.
                        Regex rx = new Regex(@"</SW.Blocks.([A-Za-z]+)>");
                        Match match = rx.Match(line);
                        info.Type = match.Value.Replace("</SW.Blocks.", "").Replace(">", "");
                    }
                    else if (line.Contains("<Name>"))
                    {
                        // The greedy (.+) runs from the first <Name> to the last </Name> on the
                        // same line.
                        Regex rx = new Regex(@"<Name>(.+)</Name>");
                        Match match = rx.Match(line);
                        info.Name = match.Value.Replace("<Name>", "").Replace("</Name>", "");
                    }
                    else if (line.Contains("<Number>"))
                    {
                        Regex rx = new Regex(@"<Number>([0-9]+)</Number>");
                        Match match = rx.Match(line);
                        info.Number = match.Value.Replace("<Number>", "").Replace("</Number>", "");
                    }
                    else if (line.Contains("<ProgrammingLanguage>"))
                    {
                        Regex rx = new Regex(@"<ProgrammingLanguage>(.+)</ProgrammingLanguage>");
                        Match match = rx.Match(line);
                        info.ProgrammingLanguage = match.Value.Replace("<ProgrammingLanguage>", "").Replace("</ProgrammingLanguage>", "");
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Fills code_block_template with the block's type, number, language and name, writes it as
        /// "&lt;xml&gt;.dummy.xml" and imports it with override into the same group. The path is
        /// recorded before anything else, so a second failure for that file makes no new stub
        /// unless force is set. Import errors are reported and not rethrown.
        /// </summary>
        protected void GenerateBlockStub(PlcBlockGroup importLoc, string xmlFilePath, bool force = false)
        {
            if (force || !GeneratedStubs.Contains(xmlFilePath))
            {
                GeneratedStubs.Add(xmlFilePath);
                string stub = Properties.Resources.code_block_template;
                BlockInfo info = ExtractBlockInfo(xmlFilePath);
                // Any language other than "DB" becomes LAD_CLASSIC. ProgrammingLanguage must have
                // been found, because calling Equals on null throws NullReferenceException.
                if (!info.ProgrammingLanguage.Equals("DB"))
                {
                    info.ProgrammingLanguage = "LAD_CLASSIC";
                }
                // A null Type means no closing SW.Blocks tag matched, and the stub then falls back
                // to DB.
                if (info.Type == null)
                {
                    info.Type = "DB";
                }
                // String.Replace with a null value removes the placeholder, so a missing Name or
                // Number leaves an empty field in the stub.
                stub = stub
                    .Replace("{{Type}}", info.Type)
                    .Replace("{{Number}}", info.Number)
                    .Replace("{{ProgrammingLanguage}}", info.ProgrammingLanguage)
                    .Replace("{{Name}}", info.Name);

                string stubFile = xmlFilePath + ".dummy.xml";
                File.WriteAllText(stubFile, stub);
                OutputFormatter.OutputProgressIndication("Importation failure, generate a temporary stub for block " + info.Name + " (" + info.Type + info.Number + ")");
                try
                {
                    importLoc.Blocks.Import(new FileInfo(stubFile), ImportOptions.Override);
                }
                catch (Exception ex)
                {
                    OutputFormatter.OutputException(ex);
                }
            }
        }

        /// <summary>
        /// Returns true only when the LAD-relabelled XML import succeeds. Errors from the deletes,
        /// the encoding step or creating the source propagate to the caller. The old external
        /// source with the same file name and the same-named block in the target group are deleted
        /// before the new source is created.
        /// </summary>
        protected bool ImportSclBlock(object systemBlock, PlcBlockGroup targetLocation, string xmlFilePath, string sclFilePath)
        {
            // systemBlock must be the PlcBlockSystemGroup whose Parent is the PlcSoftware.
            PlcExternalSourceComposition sources = ((systemBlock as PlcBlockSystemGroup).Parent as PlcSoftware).ExternalSourceGroup.ExternalSources;

            PlcExternalSource externRef = sources.Find(Path.GetFileName(sclFilePath));
            if (externRef != null)
            {
                externRef.Delete();
            }

            BlockInfo blockInfo = ExtractBlockInfo(xmlFilePath);
            PlcBlock block = targetLocation.Blocks.Find(blockInfo.Name);
            if (block != null)
            {
                block.Delete();
            }
            externRef = sources.Find(Path.GetFileName(sclFilePath));
            if (externRef != null)
            {
                externRef.Delete();
            }

            // The SCL file is read as UTF-8 and written to "<scl>.iso.SCL" as ISO-8859-1.
            // Characters outside Latin-1 become '?' through the default replacement fallback.
            Encoding iso = Encoding.GetEncoding("ISO-8859-1");
            byte[] utfBytes = File.ReadAllBytes(sclFilePath);
            byte[] isoBytes = Encoding.Convert(Encoding.UTF8, iso, utfBytes);
            File.WriteAllBytes(sclFilePath + ".iso.SCL", isoBytes);

            // The source keeps the original file name but takes its content from the converted
            // copy.
            externRef = sources.CreateFromFile(Path.GetFileName(sclFilePath), sclFilePath + ".iso.SCL");

            string xmlWorkingCopy = File.ReadAllText(xmlFilePath);
            // Writes the LAD-relabelled text to "<xml>2.xml" and leaves the original XML as it is.
            string loadStubContent = xmlWorkingCopy.Replace("<ProgrammingLanguage>SCL</ProgrammingLanguage>", "<ProgrammingLanguage>LAD</ProgrammingLanguage>");
            File.WriteAllText(xmlFilePath + "2.xml", loadStubContent);

            try
            {
                targetLocation.Blocks.Import(new FileInfo(xmlFilePath + "2.xml"), ImportOptions.Override);
            }
            catch (Exception ex)
            {
                OutputFormatter.OutputException(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispatches on the type of the root group, and any other root returns false. The first
        /// and last entries of foldersHierarchy are skipped and the middle ones become nested
        /// groups. For {"a","b","c","d"} the import lands in b/c, and both groups are created if
        /// missing. With two or fewer entries the import goes to the root. Group names are matched
        /// case-sensitively.
        /// </summary>
        public override bool ImportImplementation(Object rootFolder, string[] foldersHierarchy, string xmlFilePath, string sclFilePath = null)
        {
            if (rootFolder is PlcBlockSystemGroup)
            {
                HandleCultures(xmlFilePath);

                PlcBlockGroup importLoc = rootFolder as PlcBlockGroup;
                if (foldersHierarchy.Length > 2)
                {
                    foreach (string folderName in foldersHierarchy.Skip(1).Take(foldersHierarchy.Length - 2).ToArray())
                    {
                        PlcBlockGroup caughtGroup = null;
                        foreach (PlcBlockGroup group in importLoc.Groups)
                        {
                            if (group.Name.Equals(folderName))
                            {
                                caughtGroup = group;
                                break;
                            }
                        }
                        if (caughtGroup == null)
                        {
                            caughtGroup = importLoc.Groups.Create(folderName);
                        }
                        importLoc = caughtGroup;
                    }
                }

                // If ImportSclBlock returns false, the code falls through to a direct import of
                // the relabelled XML.
                if (sclFilePath != null)
                {
                    if (ImportSclBlock(rootFolder, importLoc, xmlFilePath, sclFilePath))
                    {
                        return true;
                    }
                }

                try
                {
                    // This path rewrites the original XML in place, unlike the separate copy made
                    // in ImportSclBlock.
                    if (sclFilePath != null)
                    {
                        string fileContent = File.ReadAllText(xmlFilePath);
                        fileContent = fileContent.Replace("<ProgrammingLanguage>SCL</ProgrammingLanguage>", "<ProgrammingLanguage>LAD</ProgrammingLanguage>");
                        File.WriteAllText(xmlFilePath, fileContent);
                    }
                    importLoc.Blocks.Import(new FileInfo(xmlFilePath), ImportOptions.Override);
                }
                catch (Exception ex)
                {
                    OutputFormatter.OutputException(ex);
                    GenerateBlockStub(importLoc, xmlFilePath);
                    return false;
                }
                // An SCL-backed block that only imported through this fallback still reports
                // false.
                if (sclFilePath != null)
                {
                    return false;
                }
                return true; // Success ?
            }
            else if (rootFolder is PlcTagTableSystemGroup)
            {
                HandleCultures(xmlFilePath);

                PlcTagTableGroup importLoc = rootFolder as PlcTagTableSystemGroup;

                if (foldersHierarchy.Length > 2)
                {
                    foreach (string folderName in foldersHierarchy.Skip(1).Take(foldersHierarchy.Length - 2).ToArray())
                    {
                        PlcTagTableUserGroup caughtGroup = null;
                        foreach (PlcTagTableUserGroup group in importLoc.Groups)
                        {
                            if (group.Name.Equals(folderName))
                            {
                                caughtGroup = group;
                                break;
                            }
                        }
                        if (caughtGroup == null)
                        {
                            caughtGroup = importLoc.Groups.Create(folderName);
                        }
                        importLoc = caughtGroup;
                    }
                }

                // No stub and no catch here, so a failed tag table or type import throws to the
                // caller.
                importLoc.TagTables.Import(new FileInfo(xmlFilePath), ImportOptions.Override);
                return true; // Success ?
            }
            else if (rootFolder is PlcTypeSystemGroup)
            {
                HandleCultures(xmlFilePath);

                PlcTypeGroup importLoc = rootFolder as PlcTypeGroup;

                if (foldersHierarchy.Length > 2)
                {
                    foreach (string folderName in foldersHierarchy.Skip(1).Take(foldersHierarchy.Length - 2).ToArray())
                    {
                        PlcTypeUserGroup caughtGroup = null;
                        foreach (PlcTypeUserGroup group in importLoc.Groups)
                        {
                            if (group.Name.Equals(folderName))
                            {
                                caughtGroup = group;
                                break;
                            }
                        }
                        if (caughtGroup == null)
                        {
                            caughtGroup = importLoc.Groups.Create(folderName);
                        }
                        importLoc = caughtGroup;
                    }
                }

                importLoc.Types.Import(new FileInfo(xmlFilePath), ImportOptions.Override);
                return true; // Success ?
            }

            return false;
        }

        /// <summary>
        /// Starts the portal without UI, resets the stub list and opens the project. Any exception
        /// returns null, and TiaInstance stays set if Open throws.
        /// </summary>
        protected override Object OpenProjectImplementation(string ProjectPath)
        {
            try
            {
                TiaInstance = new TiaPortal(TiaPortalMode.WithoutUserInterface);
                GeneratedStubs = new List<string>();

                return TiaInstance.Projects.Open(new FileInfo(ProjectPath));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Saves before closing, then disposes the portal. Any exception returns false, and a
        /// failure before Dispose leaves the portal running.
        /// </summary>
        protected override bool CloseProjectImplementation(Object projectInstance)
        {
            try
            {
                Project instance = projectInstance as Project;
                instance.Save();
                instance.Close();
                TiaInstance.Dispose();
                TiaInstance = null;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks only the direct DeviceItems of each device for a SoftwareContainer that holds
        /// PlcSoftware. Names come back in the same order as RealDevices, so the index of a name is
        /// the position GetDeviceImplementation expects.
        /// </summary>
        protected override String[] ListDevicesImplementation(object projectInstance)
        {
            Project project = projectInstance as Project;
            RealDevices = new List<PlcSoftware>();
            foreach (Device device in project.Devices)
            {
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    SoftwareContainer softwareContainer = deviceItem.GetService<SoftwareContainer>();
                    if (softwareContainer != null)
                    {
                        if (softwareContainer.Software is PlcSoftware)
                        {
                            RealDevices.Add(softwareContainer.Software as PlcSoftware);
                        }
                    }
                }
            }
            String[] answer = new String[RealDevices.Count];
            for (int i = 0; i < RealDevices.Count; i++)
            {
                answer[i] = RealDevices[i].Name;
            }

            return answer;
        }

        /// <summary>
        /// name and projectInstance are ignored. A position outside the last listing throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected override Object GetDeviceImplementation(string name, int position, object projectInstance)
        {
            return RealDevices[position];
        }

        /// <summary>
        /// Returns null when the registry key is missing. Otherwise it returns the folder of the
        /// path stored under the "Siemens.Engineering" value, and a missing value throws
        /// NullReferenceException on ToString.
        /// </summary>
        public static String GetOpennessSetupFolder()
        {
            RegistryKey opennessKey = Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Siemens\\Automation\\Openness\\14.0\\PublicAPI\\14.0.1.0");
            if (opennessKey == null)
                return null;

            return Path.GetDirectoryName(opennessKey.GetValue("Siemens.Engineering").ToString());
        }

        protected override String GetOpennessSetupFolderImplementation()
        {
            return GetOpennessSetupFolder();
        }
    }
}
