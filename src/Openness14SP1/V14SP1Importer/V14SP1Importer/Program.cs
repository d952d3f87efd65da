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
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OpennessV14SP1Resolver);

            GenericDefaultEntryPoint.NoCrashReportOnFailure();
            DefaultEntryPoint.Main(args, new Importer(), new Resolver());
        }

        private static Assembly OpennessV14SP1Resolver(object sender, ResolveEventArgs args)
        {
            int last = args.Name.IndexOf(',');
            if (last == -1)
                return null;

            string resolved_assembly = args.Name.Substring(0, last);
            RegistryKey testKey = Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Siemens\\Automation\\Openness\\14.0\\PublicAPI\\14.0.1.0");
            Object obtainedKey = testKey != null ? testKey.GetValue(resolved_assembly) : null;
            if (obtainedKey != null)
            {
                string keyValue = obtainedKey.ToString();
                string relativePath = keyValue;

                string assemblyFile = Path.GetFullPath(relativePath);
                if (File.Exists(assemblyFile))
                {
                    return Assembly.LoadFrom(assemblyFile);
                }
            }

            return null;
        }
    }
}
