/*
 * The platform side of an import, called by DefaultEntryPoint in this order: Openness check, open
 * project, list devices and get one, get root folders, one import per unit, then close.
 */
using System;

namespace GenericUnits.CodeImporters
{
    public abstract class GenericImporter
    {
        protected internal Object ProjectInstance;

        protected internal abstract Object GetCodeRootFolderImplementation(object deviceInstance);

        protected internal abstract Object GetTagTablesRootFolderImplementation(object deviceInstance);

        protected internal abstract Object GetUDTRootFolderImplementation(object deviceInstance);

        /// <summary>
        /// False marks a unit that could not be imported; DefaultEntryPoint retries it once.
        /// </summary>
        public abstract bool ImportImplementation(Object rootFolder, string[] foldersHierarchy, string xmlFilePath, string sclFilePath = null);

        protected internal abstract Object OpenProjectImplementation(string ProjectPath);

        /// <summary>
        /// DefaultEntryPoint reports a false result as the project not being saved.
        /// </summary>
        protected internal abstract bool CloseProjectImplementation(Object projectInstance);

        protected internal abstract String[] ListDevicesImplementation(object projectInstance);

        protected internal abstract Object GetDeviceImplementation(string name, int position, object projectInstance);

        protected internal abstract String GetOpennessSetupFolderImplementation();
    }
}
