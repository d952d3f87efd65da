/*
 * Holds whether DefaultEntryPoint.Main lets exceptions escape instead of printing them.
 */
namespace GenericUnits
{
    public static class GenericDefaultEntryPoint
    {
        internal static bool CrashReportOnFailure = true;

        public static void NoCrashReportOnFailure()
        {
            CrashReportOnFailure = false;
        }
    }
}
