/*
 * Opens a SqlConnection as soon as it is constructed and closes it on dispose, so a using block
 * bounds each connection. Dispose clears Connection, so a second Dispose does nothing. Commands it
 * creates are text commands with no time limit.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Lorritor.DBInstall
{
    public class InstallSqlConnectionWrapper : IDisposable
    {
        #region Constructors

        public InstallSqlConnectionWrapper(string connectionString)
        {
            Connection = new SqlConnection(connectionString);
            Connection.Open();
        }

        #endregion

        #region Properties

        public SqlConnection Connection { get; private set; }
        #endregion

        #region Public Methods

        public void Dispose()
        {
            if (Connection != null)
            {
                Connection.Close();
                Connection.Dispose();
                Connection = null;
            }
        }

        #endregion

        public SqlCommand CreateCommandNoTimeout()
        {
            SqlCommand command = Connection.CreateCommandNoTimeout();
            command.CommandType = CommandType.Text;
            return command;
        }
    }
}
