/*
 * Wraps a connection string builder for the target database, with DbName being its initial
 * catalog. Each BuildAndOpenSqlConnection call opens a separate new connection that the caller
 * must dispose.
 */
using System.Data.SqlClient;

namespace Lorritor.DBInstall
{
    public class InstallSqlConnection
    {
        #region Constructors

        public InstallSqlConnection()
        {
            SqlConnectionStringBuilder = new SqlConnectionStringBuilder();
        }

        #endregion

        #region Properties

        public SqlConnectionStringBuilder SqlConnectionStringBuilder { get; private set; }

        #endregion

        public string DbName => SqlConnectionStringBuilder.InitialCatalog;

        public InstallSqlConnectionWrapper BuildAndOpenSqlConnection()
        {
            return new InstallSqlConnectionWrapper(this.SqlConnectionStringBuilder.ConnectionString);
        }
    }
}
