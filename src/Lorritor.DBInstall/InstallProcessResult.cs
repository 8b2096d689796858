/*
 * Result of one InstallDb call. A new instance starts successful, with an empty log and no
 * exception, until a failure marks it otherwise.
 */
using System;

namespace Lorritor.DBInstall
{
    public class InstallProcessResult
    {
        #region Constructors

        internal InstallProcessResult()
        {
            ActivityLog = string.Empty;
            Success = true;
            LastException = null;
        }

        #endregion

        #region Properties

        public string ActivityLog { get; set; }

        public bool Success { get; set; }

        public Exception LastException { get; set; }

        #endregion
    }
}
