/*
 * Locates the scripts of one version folder: the .sql files in its Pre and Post subfolders and a
 * Schema.dacpac file at its top. The properties are computed on each read, so every access queries
 * the file system again. A missing subfolder gives an empty list and a missing dacpac gives an
 * empty string, which DeployDacpacFile treats as nothing to deploy.
 */
using System.Collections.Generic;
using System.IO;

namespace Lorritor.DBInstall
{
    internal class ScriptsDirectoryItemScripts
    {
        #region Fields
        
        private readonly string _directoryPath;

        private const string DirectoryPreName = "Pre";
        private const string DacpacSchemaName = "Schema.dacpac";
        private const string DirectoryPostName = "Post";

        #endregion

        #region Constructors

        public ScriptsDirectoryItemScripts(string directoryPath)
        {
            _directoryPath = directoryPath;
        }

        #endregion

        #region Properties

        public List<string> ScriptsPre => GetFilesPathIfExists(DirectoryPreName);

        public string DacpacSchema => GetFilePathIfExists(DacpacSchemaName);

        public List<string> ScriptsPost => GetFilesPathIfExists(DirectoryPostName);

        #endregion

        #region Private Methods

        private string GetFilePathIfExists(string fileName)
        {
            var filePathFull = Path.Combine(_directoryPath, fileName);
            if (File.Exists(filePathFull))
            {
                return filePathFull;
            }

            return string.Empty;
        }

        private List<string> GetFilesPathIfExists(string directoryName)
        {
            var directoryPathFull = Path.Combine(_directoryPath, directoryName);
            return directoryPathFull.GetSqlFilesPathIfExists();
        }

        #endregion
    }
}
