/*
 * End-to-end tests that run the importer's entry point against copies of Sample.ap14, which the
 * stubs read as XML. They check the exit code, the console output and the elements written to the
 * project. Run fakes an Openness install in the registry and captures the console.
 * CopySampleProject and WriteExport create fresh temporary inputs, and Names reads names back by
 * XPath. The tests change the current directory, console, exit code and registry, so the assembly
 * runs them one at a time.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Siemens.Engineering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace V14SP1Importer.Tests
{
    public class ImportJobTests
    {
        private const string OpennessKey = "SOFTWARE\\Siemens\\Automation\\Openness\\14.0\\PublicAPI\\14.0.1.0";

        /// <summary>
        /// Under Mono, MONO_REGISTRY_PATH sets where the emulated registry is stored. A fresh
        /// temporary folder keeps the key these tests write out of any shared registry.
        /// </summary>
        static ImportJobTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        /// <summary>
        /// Registering the stub assembly's location under the Openness key makes the install appear
        /// present; false leaves the key absent. Both output streams go to one writer, so their
        /// order is kept. The finally block restores the console, resets the exit code and deletes
        /// the key, so every call starts alike.
        /// </summary>
        private static (int exitCode, string output) Run(bool opennessInstalled, params string[] args)
        {
            if (opennessInstalled)
            {
                Registry.LocalMachine.CreateSubKey(OpennessKey).SetValue("Siemens.Engineering", typeof(TiaPortal).Assembly.Location);
            }
            TextWriter console = Console.Out;
            TextWriter errors = Console.Error;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                // The string array is passed as the single argument of the entry point.
                typeof(Importer).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (Environment.ExitCode, output.ToString());
            }
            finally
            {
                Console.SetOut(console);
                Console.SetError(errors);
                Environment.ExitCode = 0;
                Registry.LocalMachine.DeleteSubKeyTree(OpennessKey, false);
            }
        }

        private static string CopySampleProject()
        {
            string project = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ap14");
            File.Copy("Sample.ap14", project);
            return project;
        }

        private static string WriteExport(string file, string content)
        {
            string export = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(export, file)));
            File.WriteAllText(Path.Combine(export, file), content);
            return export;
        }

        /// <summary>
        /// Returns the Name attributes of all matching elements, separated by spaces, or an empty
        /// string when nothing matches.
        /// </summary>
        private static string Names(string projectFile, string xpath)
        {
            XmlDocument project = new XmlDocument();
            project.Load(projectFile);
            string names = "";
            foreach (XmlElement element in project.SelectNodes(xpath))
            {
                names += " " + element.GetAttribute("Name");
            }
            return names.Trim();
        }

        [Fact]
        public void ImportsTheSampleExportIntoItsGroupsInDependencyOrder()
        {
            // "Sample.ap14" and the export path "example" are resolved against the test binaries'
            // folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            string project = CopySampleProject();

            (int exitCode, string output) = Run(true, project, "PLC_1", "example");

            Assert.Equal(0, exitCode);
            Assert.Contains("6 units imported into PLC_1", output);
            Assert.Equal("Conveyor Main", Names(project, "//BlockGroup/*"));
            Assert.Equal("Drives FB_Conveyor DB_Conveyor", Names(project, "//BlockGroup/Group[@Name='Conveyor']/*"));
            Assert.Equal("FC_Scale", Names(project, "//Group[@Name='Drives']/Block[@Type='FC'][@ProgrammingLanguage='LAD']"));
            Assert.Equal("FC_Scale.scl", Names(project, "//ExternalSourceGroup/*"));
            Assert.Equal("Machine", Names(project, "//TagTableGroup/*"));
            Assert.Equal("IO", Names(project, "//TagTableGroup/Group[@Name='Machine']/*"));
            Assert.Equal("UDT_Motor", Names(project, "//TypeGroup/*"));
            Assert.Equal("en-US de-DE", Names(project, "//Language[@Active='true']"));
            // The export folder still holds its seven files, since the import works on a temporary
            // copy.
            Assert.Equal(7, Directory.GetFiles("example", "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void StopsOnWrongArgumentsUnknownPlcAndMissingOpenness()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            string project = CopySampleProject();

            // Two arguments fail the usage check, PLC_2 is not a device of the project, and
            // without the registry key Openness counts as missing.
            Assert.Contains("usage:", Run(true, project, "PLC_1").output);
            (int exitCode, string output) = Run(true, project, "PLC_2", "example");
            Assert.Equal(1, exitCode);
            Assert.Contains("no PLC named PLC_2 in the project; its PLCs: PLC_1", output);
            (exitCode, output) = Run(false, project, "PLC_1", "example");
            Assert.Equal(1, exitCode);
            Assert.Contains("TIA Portal Openness V14 SP1 is not installed", output);
            // None of the stopped runs imported a block.
            Assert.Equal("", Names(project, "//BlockGroup/*"));
        }

        [Fact]
        public void BlockThatCannotBeImportedIsReplacedByTheTemplateStub()
        {
            string project = CopySampleProject();
            // The bare & makes Motor.xml malformed XML. Clamp.xml is the same text with FB, Motor
            // and LAD replaced, giving an FC named FC_Clamp in SCL, with a Clamp.scl source beside
            // it.
            string export = WriteExport("Program blocks/Motor.xml", "<Document>\n  <SW.Blocks.FB ID=\"0\">\n    <AttributeList>\n"
                + "      <Comment>start & stop</Comment>\n      <Name>FB_Motor</Name>\n      <Number>7</Number>\n"
                + "      <ProgrammingLanguage>LAD</ProgrammingLanguage>\n    </AttributeList>\n  </SW.Blocks.FB>\n</Document>\n");
            File.WriteAllText(Path.Combine(export, "Program blocks/Clamp.xml"), File.ReadAllText(Path.Combine(export, "Program blocks/Motor.xml"))
                .Replace("FB", "FC").Replace("Motor", "Clamp").Replace("LAD", "SCL"));
            File.WriteAllText(Path.Combine(export, "Program blocks/Clamp.scl"), "FUNCTION \"FC_Clamp\" : Void\nBEGIN\nEND_FUNCTION\n");

            (int exitCode, string output) = Run(true, project, "PLC_1", export);

            // Both units fail on both passes and are listed in import order, yet the project ends
            // up with an FB_Motor block numbered 7 in LAD_CLASSIC.
            Assert.Equal(1, exitCode);
            Assert.Contains("generate a temporary stub for block FB_Motor (FB7)", output);
            Assert.Contains("2 of 2 units failed to import: Program blocks/Clamp.xml, Program blocks/Motor.xml", output);
            Assert.Equal("FB_Motor", Names(project, "//BlockGroup/Block[@Type='FB'][@Number='7'][@ProgrammingLanguage='LAD_CLASSIC']"));
        }

        [Fact]
        public void TagTableThatThrowsIsReportedAsOneMessage()
        {
            string project = CopySampleProject();
            string export = WriteExport("PLC tags/Broken.xml", "<Document />");

            (int exitCode, string output) = Run(true, project, "PLC_1", export);

            Assert.Equal(1, exitCode);
            // An empty Document makes the stub's import throw. The output holds only the progress
            // line and one error in OutputException's format, so the run ends there without a
            // retry or summary. Carriage returns are dropped so the comparison also holds with
            // Windows line endings.
            Assert.Equal("... Import PLC tags/Broken.xml\nError: InvalidOperationException: Broken.xml is not a SW.Tags.PlcTagTable document\n",
                output.Replace("\r", ""));
        }
    }
}
