/*
 * Collects the names a unit depends on: the CallInfo names and the first InstanceOfName in the
 * XML, plus every SCL name followed by '('. Names keep first-seen order and duplicates are
 * skipped, except the instance name, which is always appended. type is not used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GenericUnits;
using GenericUnits.CodeImporters;

namespace V14SP1Importer
{
    class Resolver : GenericResolver
    {
        public override List<string> ResolveImplementation(string filePath, string sclFilePath, UnitType type)
        {
            List<string> dependencies = new List<string>();
            string fileContent = File.ReadAllText(filePath);

            // Sixteen is the length of `<CallInfo Name="`, so `<CallInfo Name="Motor"` gives
            // "Motor". A first match at position 0 ends the loop at once.
            int start = fileContent.IndexOf(@"<CallInfo Name=");
            while (start > 0 && start < fileContent.Length)
            {
                int nameindex = start + 16;
                int nextQuote = fileContent.IndexOf(@"""", nameindex);
                string found = fileContent.Substring(nameindex, nextQuote - nameindex);
                if (!dependencies.Contains(found))
                {
                    dependencies.Add(found);
                }
                start = fileContent.IndexOf(@"<CallInfo Name=", nameindex);
            }

            if (fileContent.Contains(@"<InstanceOfName") && fileContent.Contains(@"</InstanceOfName"))
            {
                // Sixteen is the length of "<InstanceOfName>". Only the first element is read.
                int nameindex = fileContent.IndexOf(@"<InstanceOfName") + 16;
                string found = fileContent.Substring(nameindex, fileContent.IndexOf(@"</InstanceOfName") - nameindex);

                dependencies.Add(found);
            }
            fileContent = null;

            if (sclFilePath != null)
            {
                String sclContent = File.ReadAllText(sclFilePath);
                // Case-insensitive: a bare or double-quoted name, optional spaces and optional
                // ".member", then '('. So `"Pump".Start (` and `ABS(`, or even `IF (`, all count.
                Regex rx = new Regex("(([a-z0-9\\-_]+)|(\\\"[a-z0-9 \\-_]+\\\"))(?: *)(?:\\.[a-z0-9 \\-_]+)?(?: *)\\(", RegexOptions.IgnoreCase);

                for (Match m = rx.Match(sclContent); m.Success; m = m.NextMatch())
                {
                    String found = m.Groups[0].Value;
                    String target = found;
                    // For a member call only the part before the dot is kept, so `"Pump".Start (`
                    // gives "Pump" once the quotes and parenthesis are stripped.
                    if (target.Contains('.'))
                    {
                        target = found.Substring(0, found.IndexOf('.'));
                    }
                    target = target.Replace("(", "").Replace("\"", "").Trim();
                    if (!dependencies.Contains(target))
                    {
                        dependencies.Add(target);
                    }
                }
            }

            return dependencies;
        }
    }
}
