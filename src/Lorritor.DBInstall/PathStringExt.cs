/*
 * Lists the .sql files directly inside a folder, sorted by full path as text, or returns an empty
 * list when the folder is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lorritor.DBInstall
{
    internal static class PathStringExt
    {
        #region Methods

        public static List<string> GetSqlFilesPathIfExists(this string directoryPathFull)
        {
            if (Directory.Exists(directoryPathFull))
            {
                return Directory.GetFiles(directoryPathFull, "*.sql", SearchOption.TopDirectoryOnly).OrderBy(o => o).ToList();
            }

            return new List<string>();
        }
        #endregion
    }
}
