/*
 * Gives the names that an exported unit's XML and SCL files depend on.
 */
using System.Collections.Generic;

namespace GenericUnits.CodeImporters
{
    public abstract class GenericResolver
    {
        public abstract List<string> ResolveImplementation(string filePath, string sclFilePath, UnitType type);
    }
}
