/*
 * Installs a database from three arguments (data folder, target version, connection string),
 * prints the result and its activity log, and exits with 0 on success or 1 on failure.
 */
using System;
using Lorritor.DBInstall;

namespace Lorritor.DBInstall.Example
{
    // Usage: <data folder> <target version> <connection string>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var connection = new InstallSqlConnection();
            connection.SqlConnectionStringBuilder.ConnectionString = args[2];

            InstallProcessResult result = new InstallHandler().InstallDb(args[0], Version.Parse(args[1]), connection);

            Console.WriteLine($"Success: {result.Success}");
            Console.WriteLine(result.ActivityLog);
            return result.Success ? 0 : 1;
        }
    }
}
