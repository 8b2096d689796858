/*
 * Creates commands with CommandTimeout 0, which SqlClient treats as no limit, so long scripts and
 * checks are never cut off by a command timeout.
 */
using System.Data.SqlClient;

namespace Lorritor.DBInstall
{
    public static class SqlConnectionExt
    {
        #region Methods

        public static SqlCommand CreateCommandNoTimeout(this SqlConnection sqlConnection)
        {
            var command = sqlConnection.CreateCommand();
            command.CommandTimeout = 0;
            return command;
        }

        #endregion
    }
}
