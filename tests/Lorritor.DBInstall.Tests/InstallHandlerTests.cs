using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using SqlServerStandIn;
using Xunit;

namespace Lorritor.DBInstall.Tests
{
    public class InstallHandlerTests : IDisposable
    {
        private const string Password = "Stand-in1";
        /// <summary>
        /// The GUID name keeps each test's path unique, and the folder is not created here: it
        /// exists only after a WriteScript call or a dacpac build.
        /// </summary>
        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The check is needed because the missing-data-path test never creates the folder.
            if (Directory.Exists(_dataPath))
            {
                Directory.Delete(_dataPath, true);
            }
        }

        [Fact]
        public void InstallDb_DataPathMissing_FailsWithDataPathNotFound()
        {
            // No server is started and no folder is written, so DataPathNotFound must be the
            // reported failure.
            InstallProcessResult result = Install(1, "x", "1.0.0.0");

            Assert.False(result.Success);
            var exception = Assert.IsType<InstallHandlerException>(result.LastException);
            Assert.Equal(InstallHandlerFailureReasonEnum.DataPathNotFound, exception.InstallHandlerFailureReasonEnum);
            Assert.Contains($"DB Data path not found: '{_dataPath}'", result.ActivityLog);
        }

        [Fact]
        public void InstallDb_NewDb_CreatesItAndRunsScriptsInOrderUpToTarget()
        {
            using (var server = new StandInServer(0, Password, false, new string[0]))
            {
                WriteVersionedData();

                InstallProcessResult result = Install(server.Port, Password, "1.1.0.0");

                Assert.True(result.Success, result.ActivityLog);
                Assert.Equal(new[]
                {
                    "CREATE DATABASE", "Init1", "Init2",
                    "1.0.0.0 Pre1", "1.0.0.0 Post1", "1.0.0.0 Post2", "DbVersion",
                    "1.1.0.0 Pre1", "1.1.0.0 Pre2", "1.1.0.0 Post2", "DbVersion",
                    "Finalize1"
                }, Steps(server.Batches));
                Assert.Equal(new[] { new Version(1, 0, 0, 0), new Version(1, 1, 0, 0) }, server.DbVersions["Demo"]);
            }
        }

        [Fact]
        public void InstallDb_ExistingDb_RunsOnlyNewerVersionFolders()
        {
            using (var server = new StandInServer(0, Password, false, new string[0]))
            {
                WriteVersionedData();
                Assert.True(Install(server.Port, Password, "1.1.0.0").Success);
                // The first install's batch count, used to skip those batches when checking the
                // second run.
                int sentBefore = server.Batches.Count;

                InstallProcessResult result = Install(server.Port, Password, "2.0.0.0");

                Assert.True(result.Success, result.ActivityLog);
                Assert.Equal(new[] { "Init1", "Init2", "2.0.0.0 Pre1", "DbVersion", "Finalize1" },
                    Steps(server.Batches.Skip(sentBefore)));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InstallDb_Dacpac_DeploysSchemaBetweenPreAndPostWithoutFilteredProcedure(bool azure)
        {
            using (var server = new StandInServer(0, Password, azure, azure ? new[] { "Demo" } : new string[0]))
            {
                WriteScript("1.0.0.0/Pre/1.sql", "1.0.0.0 Pre1");
                WriteScript("1.0.0.0/Post/1.sql", "1.0.0.0 Post1");
                using (var model = new TSqlModel(SqlServerVersion.Sql160, new TSqlModelOptions()))
                {
                    model.AddObjects("CREATE TABLE dbo.Customer (Id int NOT NULL PRIMARY KEY, Name nvarchar(100) NOT NULL)");
                    model.AddObjects("CREATE PROCEDURE dbo.Report_ActivityIndexData AS SELECT Id FROM dbo.Customer");
                    model.AddObjects("CREATE PROCEDURE dbo.GetCustomers AS SELECT Id, Name FROM dbo.Customer");
                    DacPackageExtensions.BuildPackage(Path.Combine(_dataPath, "1.0.0.0", "Schema.dacpac"), model,
                        new PackageMetadata { Name = "Schema", Version = "1.0.0.0" });
                }

                InstallProcessResult result = Install(server.Port, Password, "1.0.0.0");

                Assert.True(result.Success, result.ActivityLog);
                List<string> sent = server.Batches.Select(b => b.Sql).ToList();
                int pre = sent.IndexOf("print '1.0.0.0 Pre1'"), post = sent.IndexOf("print '1.0.0.0 Post1'");
                // The table is searched for in bracketed form, and the procedure in the exact text
                // given to the model.
                int table = sent.FindIndex(s => s.Contains("CREATE TABLE [dbo].[Customer]"));
                int procedure = sent.FindIndex(s => s.Contains("CREATE PROCEDURE dbo.GetCustomers"));
                // A missing table or procedure gives index -1 and fails this check. On failure,
                // the message lists every batch.
                Assert.True(pre < table && table < post && pre < procedure && procedure < post, string.Join("\n----\n", sent));
                // Report_ActivityIndexData is in the model but must never be sent.
                Assert.DoesNotContain(sent, s => s.Contains("Report_ActivityIndexData"));
                // CREATE DATABASE must be sent exactly when the server is not Azure.
                Assert.Equal(!azure, sent.Any(s => s.StartsWith("CREATE DATABASE")));
            }
        }

        [Fact]
        public void InstallDb_WrongPassword_FailsWithConnectionToDbFailedAndHidesPassword()
        {
            using (var server = new StandInServer(0, Password, false, new string[0]))
            {
                WriteScript("Init1.sql", "Init1");

                InstallProcessResult result = Install(server.Port, "Wrong-password", "1.0.0.0");

                Assert.False(result.Success);
                var exception = Assert.IsType<InstallHandlerException>(result.LastException);
                Assert.Equal(InstallHandlerFailureReasonEnum.ConnectionToDbFailed, exception.InstallHandlerFailureReasonEnum);
                // The log must show the password masked as five asterisks and never the real
                // password.
                Assert.Contains("Password=*****", result.ActivityLog);
                Assert.DoesNotContain("Wrong-password", result.ActivityLog);
            }
        }

        private InstallProcessResult Install(int port, string password, string version)
        {
            var connection = new InstallSqlConnection();
            connection.SqlConnectionStringBuilder.ConnectionString =
                $"Data Source=127.0.0.1,{port};Initial Catalog=Demo;User ID=sa;Password={password};Encrypt=False";
            return new InstallHandler().InstallDb(_dataPath, Version.Parse(version), connection);
        }

        private void WriteScript(string relativePath, string name)
        {
            string path = Path.Combine(_dataPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An empty name writes an empty file, which Steps never reports.
            File.WriteAllText(path, name == "" ? "" : $"print '{name}'");
        }

        private void WriteVersionedData()
        {
            // Init2 is written before Init1, but the expected run order is Init1, Init2.
            WriteScript("Init2.sql", "Init2");
            WriteScript("Init1.sql", "Init1");
            WriteScript("1.0.0.0/Pre/1.sql", "1.0.0.0 Pre1");
            WriteScript("1.0.0.0/Pre/2.sql", "");
            WriteScript("1.0.0.0/Post/1.sql", "1.0.0.0 Post1");
            WriteScript("1.0.0.0/Post/2.sql", "1.0.0.0 Post2");
            WriteScript("1.1.0.0/Pre/1.sql", "1.1.0.0 Pre1");
            WriteScript("1.1.0.0/Pre/2.sql", "1.1.0.0 Pre2");
            WriteScript("1.1.0.0/Post/1.sql", "");
            WriteScript("1.1.0.0/Post/2.sql", "1.1.0.0 Post2");
            WriteScript("2.0.0.0/Pre/1.sql", "2.0.0.0 Pre1");
            // Archive cannot parse as a version and must never appear among the steps.
            WriteScript("Archive/Pre/1.sql", "Archive Pre1");
            WriteScript("Finalize1.sql", "Finalize1");
        }

        /// <summary>The data folder's scripts, CREATE DATABASE and the DbVersion inserts among what the server was sent.</summary>
        private static IEnumerable<string> Steps(IEnumerable<(string Database, string Sql)> batches)
        {
            // The database name is ignored, so only the SQL text decides the step.
            foreach ((string _, string sql) in batches)
            {
                if (sql.StartsWith("print '"))
                {
                    // Drops the seven characters of the print prefix and the closing quote, so
                    // print 'Init1' gives Init1.
                    yield return sql.Substring(7, sql.Length - 8);
                }
                else if (sql.StartsWith("CREATE DATABASE [Demo]"))
                {
                    yield return "CREATE DATABASE";
                }
                else if (sql.Contains("insert into DbVersion"))
                {
                    // Each insert counts once, whatever version it writes.
                    yield return "DbVersion";
                }
            }
        }
    }
}
