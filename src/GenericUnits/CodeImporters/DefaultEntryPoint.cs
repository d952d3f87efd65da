/*
 * Imports an exported PLC program back into a project from the command line. Main wraps Run, which
 * checks the three arguments and the Openness install, then opens the project, sets the importer's
 * ProjectInstance and looks up the named PLC. It copies the export to a temporary work folder,
 * where CollectUnits turns every XML file of each system folder into a Unit with its resolved
 * dependencies and sorts them. Run then imports every unit through the importer, retries failures
 * once and closes the project, printing the outcome and returning it as the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GenericUnits.CodeProcessors;
using GenericUnits.Utils;

namespace GenericUnits.CodeImporters
{
    public static class DefaultEntryPoint
    {
        /// <summary>
        /// These two arrays are read by index: each folder name pairs with the unit type at the
        /// same position. Their order (data types, then tags, then program blocks) is the order in
        /// which Run imports the groups.
        /// </summary>
        private static readonly string[] SystemFolders = { "PLC data types", "PLC tags", "Program blocks" };
        private static readonly UnitType[] SystemFolderTypes = { UnitType.UDT, UnitType.TagTable, UnitType.CodeBlock };

        /// <summary>
        /// The result is stored in Environment.ExitCode and also returned. The filter catches
        /// exceptions only after NoCrashReportOnFailure has been called; it then prints them as one
        /// error line and returns exit code 1. By default they escape Main unhandled.
        /// </summary>
        public static int Main(string[] args, GenericImporter importer, GenericResolver resolver)
        {
            int exitCode;
            try
            {
                exitCode = Run(args, importer, resolver);
            }
            catch (Exception ex) when (!GenericDefaultEntryPoint.CrashReportOnFailure)
            {
                OutputFormatter.OutputException(ex);
                exitCode = 1;
            }
            Environment.ExitCode = exitCode;
            return exitCode;
        }

        private static int Run(string[] args, GenericImporter importer, GenericResolver resolver)
        {
            if (args.Length != 3)
            {
                OutputFormatter.OutputError("usage: V14SP1Importer.exe <project file> <PLC name> <export folder>");
                return 1;
            }
            if (importer.GetOpennessSetupFolderImplementation() == null)
            {
                OutputFormatter.OutputError("TIA Portal Openness V14 SP1 is not installed");
                return 1;
            }

            object project = importer.OpenProjectImplementation(Path.GetFullPath(args[0]));
            importer.ProjectInstance = project;
            if (project == null)
            {
                OutputFormatter.OutputError("the project " + args[0] + " can't be opened");
                return 1;
            }

            string[] devices = importer.ListDevicesImplementation(project);
            // Device names must match exactly, including case.
            int position = Array.IndexOf(devices, args[1]);
            if (position < 0)
            {
                importer.CloseProjectImplementation(project);
                OutputFormatter.OutputError("no PLC named " + args[1] + " in the project; its PLCs: " + string.Join(", ", devices));
                return 1;
            }
            object device = importer.GetDeviceImplementation(args[1], position, project);

            // The resolver and importer get paths inside this fresh temporary copy, so the folder
            // named on the command line is left untouched. The finally block deletes the copy even
            // when an import throws.
            string workFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                CopyFolder(Path.GetFullPath(args[2]), workFolder);
                List<Unit> units = new List<Unit>();
                // Each folder's units are dependency-sorted on their own, so sorting never moves a
                // unit into another folder's group.
                for (int i = 0; i < SystemFolders.Length; i++)
                {
                    units.AddRange(CollectUnits(importer, resolver, device, workFolder, i));
                }

                // A unit whose import returns false gets one more try after all the others, in the
                // same order. This lets a unit that needed one later in the list succeed on the
                // second pass; a second false is final.
                List<Unit> retry = new List<Unit>();
                foreach (Unit unit in units)
                {
                    OutputFormatter.OutputProgressIndication("Import " + unit.ExportPath);
                    if (!importer.ImportImplementation(unit.RootFolder, unit.FoldersHierarchy, unit.XmlFilePath, unit.SclFilePath))
                    {
                        retry.Add(unit);
                    }
                }
                List<string> failed = new List<string>();
                foreach (Unit unit in retry)
                {
                    OutputFormatter.OutputProgressIndication("Import again " + unit.ExportPath);
                    if (!importer.ImportImplementation(unit.RootFolder, unit.FoldersHierarchy, unit.XmlFilePath, unit.SclFilePath))
                    {
                        failed.Add(unit.ExportPath);
                    }
                }

                // The project is closed before failures are reported. If closing returns false,
                // the run reports the save error and not the list of failed units.
                if (!importer.CloseProjectImplementation(project))
                {
                    OutputFormatter.OutputError("the project " + args[0] + " can't be saved");
                    return 1;
                }
                if (failed.Count > 0)
                {
                    OutputFormatter.OutputError(failed.Count + " of " + units.Count + " units failed to import: " + string.Join(", ", failed));
                    return 1;
                }
                OutputFormatter.OutputInformation(units.Count + " units imported into " + args[1]);
                return 0;
            }
            finally
            {
                if (Directory.Exists(workFolder))
                {
                    Directory.Delete(workFolder, true);
                }
            }
        }

        /// <summary>
        /// Builds the sorted units of the system folder at the given index. A folder absent from
        /// the export gives an empty list.
        /// </summary>
        private static List<Unit> CollectUnits(GenericImporter importer, GenericResolver resolver, object device, string workFolder, int index)
        {
            List<Unit> units = new List<Unit>();
            string folder = Path.Combine(workFolder, SystemFolders[index]);
            if (!Directory.Exists(folder))
            {
                return units;
            }

            object rootFolder;
            if (SystemFolderTypes[index] == UnitType.UDT)
            {
                rootFolder = importer.GetUDTRootFolderImplementation(device);
            }
            else if (SystemFolderTypes[index] == UnitType.TagTable)
            {
                rootFolder = importer.GetTagTablesRootFolderImplementation(device);
            }
            else
            {
                rootFolder = importer.GetCodeRootFolderImplementation(device);
            }

            string[] files = Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);
            // An ordinal sort gives the same order on every file system, and DependencySorter
            // keeps that order among independent units.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Unit unit = new Unit();
                unit.RootFolder = rootFolder;
                // The path is taken relative to the work folder, with +1 skipping the separator.
                // For example, "Program blocks/Conveyor/FB_Conveyor.xml" gives ["Program blocks",
                // "Conveyor", "FB_Conveyor.xml"].
                unit.FoldersHierarchy = file.Substring(workFolder.Length + 1).Split(Path.DirectorySeparatorChar);
                unit.XmlFilePath = file;
                // A sibling file with the same name is taken as the SCL source, e.g. Clamp.scl for
                // Clamp.xml; without one the path is null.
                unit.SclFilePath = File.Exists(Path.ChangeExtension(file, ".scl")) ? Path.ChangeExtension(file, ".scl") : null;
                unit.Dependencies = resolver.ResolveImplementation(unit.XmlFilePath, unit.SclFilePath, SystemFolderTypes[index]);
                units.Add(unit);
            }
            return DependencySorter.Sort(units);
        }

        /// <summary>
        /// Only files are copied, so empty folders are not recreated. The part of each path after
        /// source, less its leading separator, is rebuilt under target, e.g. source/PLC tags/IO.xml
        /// becomes target/PLC tags/IO.xml.
        /// </summary>
        private static void CopyFolder(string source, string target)
        {
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }
    }
}
