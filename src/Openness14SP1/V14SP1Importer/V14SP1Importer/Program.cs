/*
 * Hooks the Openness assembly resolver, turns off crash reports, and passes the arguments with an
 * Importer and a Resolver to the shared default entry point.
 */
using System;
using System.Reflection;
using GenericUnits;
using GenericUnits.CodeImporters;
using Microsoft.Win32;
using System.IO;

namespace V14SP1Importer
{
    class Program
    {
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += OpennessV14SP1Resolver;

            GenericDefaultEntryPoint.NoCrashReportOnFailure();
            DefaultEntryPoint.Main(args, new Importer(), new Resolver());
        }

        /// <summary>
        /// Takes the simple name before the first comma, so "Siemens.Engineering, Version=…" gives
        /// "Siemens.Engineering". It looks that name up under the Openness key and loads the file
        /// if it exists. A missing comma, key, value or file returns null.
        /// </summary>
        private static Assembly OpennessV14SP1Resolver(object sender, ResolveEventArgs args)
        {
            int comma = args.Name.IndexOf(',');
            if (comma == -1)
                return null;

            string assemblyName = args.Name.Substring(0, comma);
            RegistryKey opennessKey = Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Siemens\\Automation\\Openness\\14.0\\PublicAPI\\14.0.1.0");
            Object keyValue = opennessKey != null ? opennessKey.GetValue(assemblyName) : null;
            if (keyValue != null)
            {
                string assemblyFile = Path.GetFullPath(keyValue.ToString());
                if (File.Exists(assemblyFile))
                {
                    return Assembly.LoadFrom(assemblyFile);
                }
            }

            return null;
        }
    }
}
