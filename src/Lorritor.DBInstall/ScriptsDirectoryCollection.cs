using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorritor.DBInstall
{
    internal class ScriptsDirectoryCollection : List<ScriptsDirectoryItem>
    {
        #region Constructors

        /// <summary>
        /// Every subdirectory becomes an item. Those whose names are not versions never run.
        /// </summary>
        public ScriptsDirectoryCollection(IEnumerable<string> scriptDirectories, Version currentVersion, Version toVersion)
        {
            AddRange(scriptDirectories.Select(scriptDirectory => new ScriptsDirectoryItem(scriptDirectory, currentVersion, toVersion)));
        }
        #endregion

        #region Methods

        public IEnumerable<ScriptsDirectoryItem> GetListToRun()
        {
            // Sorted by Version, not by name, so 1.10 runs after 1.9. Evaluated lazily on each
            // enumeration.
            return this.Where(o => o.ShouldRun).OrderBy(o => o.DirectoryVersion);
        }

        #endregion
    }
}
