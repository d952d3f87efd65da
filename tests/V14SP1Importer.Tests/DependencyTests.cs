/*
 * Tests dependency handling. One test gives the Resolver a temporary XML export and SCL source and
 * checks the names it returns. The other checks the order DependencySorter gives a small set of
 * units that includes cycles.
 */
using System.Collections.Generic;
using System.IO;
using GenericUnits;
using GenericUnits.CodeProcessors;
using Xunit;

namespace V14SP1Importer.Tests
{
    public class DependencyTests
    {
        [Fact]
        public void ResolverFindsCallsInstancesAndSclCallsOnce()
        {
            string xml = Path.GetTempFileName();
            string scl = Path.GetTempFileName();
            File.WriteAllText(xml, "<Document>\n  <CallInfo Name=\"FB_A\" BlockType=\"FB\" />\n  <CallInfo Name=\"FC_B\" BlockType=\"FC\" />\n"
                + "  <CallInfo Name=\"FB_A\" BlockType=\"FB\" />\n  <InstanceOfName>FB_Instance</InstanceOfName>\n</Document>\n");
            File.WriteAllText(scl, "\"FC_Scale\"(raw := 1);\nFC_B();\nMotor.Start();\n");

            List<string> dependencies = new Resolver().ResolveImplementation(xml, scl, UnitType.CodeBlock);

            // Each name appears once, in order of first appearance, with XML names before SCL
            // names; FC_B occurs in both files but is listed once. The second call, with no SCL
            // file, gives only the XML names.
            Assert.Equal(new[] { "FB_A", "FC_B", "FB_Instance", "FC_Scale", "Motor" }, dependencies);
            Assert.Equal(new[] { "FB_A", "FC_B", "FB_Instance" }, new Resolver().ResolveImplementation(xml, null, UnitType.CodeBlock));
        }

        [Fact]
        public void SorterPutsUnitsAfterTheirDependenciesAndCyclesInTheOrderFound()
        {
            Unit a = new Unit { XmlFilePath = "A.xml", Dependencies = new List<string> { "B" } };
            Unit b = new Unit { XmlFilePath = "B.xml", Dependencies = new List<string> { "A" } };
            Unit c = new Unit { XmlFilePath = "C.xml", Dependencies = new List<string> { "C" } };
            Unit d = new Unit { XmlFilePath = "D.xml", Dependencies = new List<string> { "E" } };
            Unit e = new Unit { XmlFilePath = "E.xml", Dependencies = new List<string>() };

            List<Unit> sorted = DependencySorter.Sort(new List<Unit> { a, b, c, d, e });

            // Trace: C needs only itself, so it goes first. A and B wait on each other, and D
            // waits on E, so E and then D follow. The cycle A, B comes last, in list order.
            Assert.Equal(new[] { c, e, d, a, b }, sorted);
        }
    }
}
