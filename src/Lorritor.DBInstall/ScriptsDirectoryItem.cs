using System;
using System.IO;

namespace Lorritor.DBInstall
{
    internal class ScriptsDirectoryItem
    {
        #region Constructors

        public ScriptsDirectoryItem(string scriptDirectory, Version currentVersion, Version toVersion)
        {
            DirectoryPath = scriptDirectory;
            if (Version.TryParse(new DirectoryInfo(DirectoryPath).Name, out var version))
            {
                this.DirectoryVersion = version;
                this.ShouldRun = DirectoryVersion > currentVersion && DirectoryVersion <= toVersion;
            }
            else
            {
                DirectoryVersion = new Version(0, 0, 0, 0);
                ShouldRun = false;
            }

            if (ShouldRun)
            {
                // Left null for items that will not run.
                Scripts = new ScriptsDirectoryItemScripts(DirectoryPath);
            }
        }

        #endregion

        #region Properties

        public Version DirectoryVersion { get; private set; }

        public string DirectoryPath { get; private set; }

        public bool ShouldRun { get; private set; }
        public ScriptsDirectoryItemScripts Scripts { get; private set; }
        #endregion
    }
}
