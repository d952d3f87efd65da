/*
 * Writes console messages: information and "... " progress lines to standard output, and "Error: "
 * lines to standard error. Exceptions are printed as their type name and message only.
 */
using System;

namespace GenericUnits.Utils
{
    public static class OutputFormatter
    {
        public static void OutputInformation(string message)
        {
            Console.Out.WriteLine(message);
        }

        public static void OutputProgressIndication(string message)
        {
            Console.Out.WriteLine("... " + message);
        }

        public static void OutputError(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void OutputException(Exception ex)
        {
            OutputError(ex.GetType().Name + ": " + ex.Message);
        }
    }
}
