/*
 * Installs or upgrades a SQL Server or Azure SQL database from a data folder and returns a result
 * carrying success, the last exception and an activity log. InstallDb wraps InstallDbInternal,
 * which validates the folder and a master connection, reads the server edition and creates the
 * database on non-Azure servers when it is absent. It then runs top-level Init*.sql scripts, each
 * version subfolder between the stored version and the target, and top-level Finalize*.sql
 * scripts, in that order. Each version subfolder runs its Pre scripts, a Schema.dacpac deploy and
 * its Post scripts before its version row is written. Every step appends to a per-instance log
 * builder that InstallDb copies into the result.
 */
using Lorritor.DBInstall.Ext;
using Microsoft.SqlServer.Dac;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Lorritor.DBInstall
{
    public class InstallHandler
    {
        #region Fields
        /// <summary>
        /// Parameterized lookup in the master catalog; any returned row means the database exists.
        /// </summary>
        private const string CheckDbExistsCommand = "SELECT * FROM dbo.sysdatabases where name = @dbName"; 

        /// <summary>
        /// {0} receives the bracket-quoted name from QuoteIdentifier, so the CREATE and the
        /// ownership change use the same escaped identifier in one batch.
        /// </summary>
        private const string CreateDbCommand = "CREATE DATABASE {0} COLLATE SQL_Latin1_General_CP1_CI_AS "+ "ALTER AUTHORIZATION ON DATABASE::{0} to sa";

        /// <summary>
        /// Returns the single highest version row, comparing Major first and then Minor, Build and
        /// Revision.
        /// </summary>
        private const string SelectVersionCommand = "select top (1) Major,Minor,Build,Revision " +
                                        "from DbVersion order by Major desc, Minor desc, Build desc, Revision desc";
        /// <summary>
        /// Filled with the four integer parts of a folder version; the not-exists guard keeps a
        /// rerun of the same folder from adding a duplicate row.
        /// </summary>
        private const string SetVersionCommand = @"
    if not exists(select 1 from DbVersion where  Major = {0}  and Minor = {1} and Build = {2} and Revision = {3})
	begin
		insert into DbVersion(Major,Minor,Build,Revision)
		Values({0},{1},{2},{3})
	end";

        /// <summary>
        /// Read by GetDbProperties; the Edition column decides between Azure and regular handling.
        /// </summary>
        private const string GetSqlVersionCommand = "  select SERVERPROPERTY('Edition') AS Edition,  SERVERPROPERTY('EngineEdition') AS EngineEdition";

        /// <summary>
        /// Matched only in the top level of the data folder, not inside version subfolders.
        /// </summary>
        private const string ScriptNameInitPattern = "Init*.sql";
        private const string ScriptNameFinalizePattern = "Finalize*.sql";

        /// <summary>
        /// 60*60*5 = 18000 seconds, five hours; used as the connect timeout of the target
        /// connection and as the dacpac command timeout.
        /// </summary>
        private const int DefaultConnectionTimeout = 60*60*5;

        /// <summary>
        /// Contributor id handed to DacFx, so each dacpac deploy also runs the contributor
        /// registered under DbDeploymentPlanModifierExt.ContributorId.
        /// </summary>
        private const string DeploymentContributorExtName = DbDeploymentPlanModifierExt.ContributorId;

        /// <summary>
        /// Collects every log line for the life of this instance and is never cleared, so a second
        /// InstallDb call on the same handler also returns the earlier lines.
        /// </summary>
        private readonly StringBuilder _logStringBuilder = new StringBuilder();

        #endregion

        #region Public Methods

        /// <summary>
        /// Does not let an install failure escape: any exception from InstallDbInternal is logged
        /// and stored in LastException with Success set to false. When nothing throws, Success
        /// stays true from the result's constructor. The finally block writes the elapsed time and
        /// copies the whole log into ActivityLog, so the log is present on both paths.
        /// </summary>
        public InstallProcessResult InstallDb(string dbDataPath, Version newVersion, InstallSqlConnection connection)
        {
            var installProcessResult = new InstallProcessResult();
            var sw = Stopwatch.StartNew();
            try
            {
                ReportProgressChanged($"Db Install process start: {connection.DbName}");
                WriteToLog($"Starting to install Db: '{connection.DbName}'");

                InstallDbInternal(dbDataPath, newVersion, connection);

            }
            catch (InstallHandlerException ihEx)
            {
                // InstallHandlerException messages already hold the built details, so only the
                // message is logged; other exceptions are logged in full.
                WriteToLogError(ihEx.Message);
                installProcessResult.Success = false;
                installProcessResult.LastException = ihEx;
            }
            catch (Exception ex)
            {
                WriteToLogError($"DB Install failed: {ex}");
                installProcessResult.Success = false;
                installProcessResult.LastException = ex;
            }
            finally
            {
                WriteToLog($"Db Install Total time: {sw.Elapsed}");

                WriteToLog($"Finished installing Db. Process Success: {installProcessResult.Success}");
                if (installProcessResult.LastException != null)
                {
                    WriteToLog($"Last error: {installProcessResult.LastException}");
                }
                installProcessResult.ActivityLog = _logStringBuilder.ToString();
            }

            ReportProgressChanged($"Db Install process ended {(installProcessResult.Success ? "successfully" : "with failure")}");
            return installProcessResult;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Order matters: validation comes first, so a missing folder or an unreachable server
        /// fails before anything is created. The database must exist before the Init scripts
        /// connect to it, and the Finalize scripts run only after every version folder has
        /// succeeded.
        /// </summary>
        private void InstallDbInternal(string dbDataPath, Version newVersion, InstallSqlConnection connection)
        {
            ValidateBeforeInstall(dbDataPath, connection);
            // Changes the caller's own builder, so the 18000-second connect timeout stays on the
            // passed InstallSqlConnection and on every master copy made afterwards.
            connection.SqlConnectionStringBuilder.ConnectTimeout = DefaultConnectionTimeout;

            var dbInstallState = new DbInstallStateData { InstallDbProperties = GetDbProperties(connection) };
            // IsNewDb is true only when this run created the database, which later skips the
            // version lookup and starts from 0.0.0.0.
            dbInstallState.IsNewDb = CreateDbIfNotExists(connection, dbInstallState.InstallDbProperties);

            InitDb(dbDataPath, connection);
            UpdateDbToVersion(dbDataPath, newVersion, connection, dbInstallState);
            FinalizeDbInstall(dbDataPath, connection);
        }

        /// <summary>
        /// Returns true only when the database was missing and was created here. On Azure it
        /// returns false without checking, so the database must already exist there and its version
        /// table is read.
        /// </summary>
        private bool CreateDbIfNotExists(InstallSqlConnection connection, InstallDbProperties dbProperties)
        {
            var isDbExists = true;
            WriteToLog("Create Db If needed");
            WriteToLog(dbProperties.ToString());
            if (dbProperties.DbType == InstallDbTypeEnum.Azure)
            {
                //Cannot create Db in Azure this way
                return false;
            }

            using (var sqlConnectionToMaster = CreateInstallSqlConnectionToMaster(connection).BuildAndOpenSqlConnection())
            {
                if (!IsDbExists(sqlConnectionToMaster, connection.DbName))
                {
                    WriteToLog("Db does not exist");
                    CreateDb(sqlConnectionToMaster, connection.DbName);
                    WriteToLog("Db Created");
                    isDbExists = false;
                }
            }

            // isDbExists becomes false only after a successful CreateDb, so the negation reports a
            // newly created database.
            return !isDbExists;
        }

        /// <summary>
        /// Connects to master and reads Edition and EngineEdition. If the query returns no row or
        /// anything throws, it falls through and raises UnableToGetDbProperties. That exception
        /// names the command and the password-masked connection string, and includes the caught
        /// exception when there was one.
        /// </summary>
        private InstallDbProperties GetDbProperties(InstallSqlConnection connection)
        {
            WriteToLog("Checking Db type");
            Exception ex = null;
            try
            {
                using (var sqlConnection = CreateInstallSqlConnectionToMaster(connection).BuildAndOpenSqlConnection())
                using (var command = sqlConnection.CreateCommandNoTimeout())
                {
                    command.CommandText = GetSqlVersionCommand;

                    using (var dataReader = command.ExecuteReader())
                    {
                        // ToString turns a DBNull column into an empty string, so the properties
                        // never hold null from this path.
                        if (dataReader.HasRows && dataReader.Read())
                        {
                            string edition = dataReader[0].ToString();
                            string engineEdition = dataReader[1].ToString();
                            var dbProp = new InstallDbProperties(edition, engineEdition);
                            WriteToLog(dbProp.ToString());
                            return dbProp;

                        }
                    }
                }


            }
            catch (Exception exCaught)
            {
                ex = exCaught;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Unable to get DB server properties");
            sb.AppendLine($"Connection String: {GetConnectionStringForLog(connection)}");
            sb.AppendLine($"Command: {GetSqlVersionCommand}");
            if (ex != null)
            {
                sb.AppendLine($"Exception: {ex}");
            }
            throw new InstallHandlerException(InstallHandlerFailureReasonEnum.UnableToGetDbProperties, sb.ToString());
        }

        /// <summary>
        /// Runs on the master connection passed in. A null name is sent as DBNull, which matches no
        /// row, so the result is false.
        /// </summary>
        private bool IsDbExists(InstallSqlConnectionWrapper sqlConnectionToMaster, string dbName)
        {
            WriteToLog($"Checking Db exists: {dbName}");

            using (var command = sqlConnectionToMaster.CreateCommandNoTimeout())
            {
                command.CommandText = CheckDbExistsCommand;
                command.Parameters.AddWithValue("@dbName", (object)dbName ?? DBNull.Value);

                using (var dataReader = command.ExecuteReader())
                {
                    return dataReader.HasRows;
                }
            }
        }

        private void CreateDb(InstallSqlConnectionWrapper sqlConnectionToMaster, string dbName)
        {
            WriteToLog("Creating Db");
            using (var command = sqlConnectionToMaster.CreateCommandNoTimeout())
            {
                // Example: a name of my]db becomes [my]]db], so a closing bracket inside the name
                // cannot end the identifier early.
                command.CommandText = string.Format(CreateDbCommand, QuoteIdentifier(dbName));

                command.ExecuteReader();
            }
            WriteToLog("Creating Db Finished");
        }

        /// <summary>
        /// Wraps the name in brackets and doubles any ]. Null is treated as empty, which gives [].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private void InitDb(string dbDataPathForInit, InstallSqlConnection connection)
        {
            WriteToLog("Init Db");
            // Paths are sorted as text, so Init10.sql runs before Init2.sql; when nothing matches,
            // nothing runs.
            var initScriptsFilesArray = Directory.GetFiles(dbDataPathForInit, ScriptNameInitPattern, SearchOption.TopDirectoryOnly);
            WriteToLog($"Found {initScriptsFilesArray.Count()} init scripts");
            ExecuteScripts(connection, initScriptsFilesArray.OrderBy(o => o).ToList());
        }

        private void FinalizeDbInstall(string dbDataPathForFinalize, InstallSqlConnection connection)
        {
            WriteToLog("Finalize Db Install");
            var finalizeScriptsFilesArray = Directory.GetFiles(dbDataPathForFinalize, ScriptNameFinalizePattern, SearchOption.TopDirectoryOnly);
            WriteToLog($"Found {finalizeScriptsFilesArray.Count()} finalization scripts");
            ExecuteScripts(connection, finalizeScriptsFilesArray.OrderBy(o => o).ToList());
        }

        private void UpdateDbToVersion(string dbDataPath, Version newVersion, InstallSqlConnection connection, DbInstallStateData stateData)
        {
            WriteToLog("Update Db");
            var currentVersion = stateData.IsNewDb? CreateNoVersion(): GetCurrentDbVersion(connection);
            WriteToLog($"Current Db version is: {currentVersion}");
            // Only immediate subfolders are considered; names that do not parse as a version are
            // kept in the collection but never run.
            var directoryCollection = new ScriptsDirectoryCollection(Directory.GetDirectories(dbDataPath, "*", SearchOption.TopDirectoryOnly), currentVersion, newVersion);
            // Folders run in ascending version order. Each folder's version row is written only
            // after its scripts and dacpac finish, so an exception leaves the stored version at
            // the last completed folder and a later run resumes from there.
            foreach (var scriptsDirectoryItem in directoryCollection.GetListToRun())
            {
                ExecuteScriptsToVersion(scriptsDirectoryItem, connection, stateData);
                SetVersionInDb(scriptsDirectoryItem, connection);
            }

            WriteToLog("Update Db finished");
        }

        private void SetVersionInDb(ScriptsDirectoryItem scriptsDirectoryItem, InstallSqlConnection connection)
        {
            using (var sqlConnection = connection.BuildAndOpenSqlConnection())
            {
                WriteToLog($"Setting Version In Db to: {scriptsDirectoryItem.DirectoryVersion}");
                using (var command = sqlConnection.CreateCommandNoTimeout())
                {
                    command.CommandText = string.Format(SetVersionCommand, scriptsDirectoryItem.DirectoryVersion.Major, scriptsDirectoryItem.DirectoryVersion.Minor, scriptsDirectoryItem.DirectoryVersion.Build, scriptsDirectoryItem.DirectoryVersion.Revision);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Pre scripts run first, then the dacpac, then the Post scripts. Scripts is not null here
        /// because GetListToRun only yields items whose ShouldRun caused it to be created.
        /// </summary>
        private void ExecuteScriptsToVersion(ScriptsDirectoryItem scriptsDirectoryItem, InstallSqlConnection connection, DbInstallStateData stateData)
        {
            WriteToLog($"Start Executing scripts for {scriptsDirectoryItem.DirectoryVersion}");

            ExecuteScripts(connection, scriptsDirectoryItem.Scripts.ScriptsPre);
            DeployDacpacFile(scriptsDirectoryItem.Scripts.DacpacSchema, scriptsDirectoryItem.DirectoryVersion, connection, stateData);
            ExecuteScripts(connection, scriptsDirectoryItem.Scripts.ScriptsPost);

            WriteToLog($"Finish Executing scripts for {scriptsDirectoryItem.DirectoryVersion}");
        }

        /// <summary>
        /// An empty path means the folder has no Schema.dacpac, and the deploy step is skipped. The
        /// opened connection supplies the target database name, while DacServices connects with its
        /// own copy of the connection string.
        /// </summary>
        private void DeployDacpacFile(string dacpacSchemaFilePath, Version currentTargetVersion, InstallSqlConnection connection, DbInstallStateData stateData)
        {
            if (string.IsNullOrEmpty(dacpacSchemaFilePath))
            {
                //No Schema file
                return;
            }
            using (var sqlConnection = connection.BuildAndOpenSqlConnection())
            {
                WriteToLog($"Start Deploying dacpac: '{dacpacSchemaFilePath}'");

                using (DacPackage package = DacPackage.Load(dacpacSchemaFilePath))
                {
                    var dacServices = new DacServices(connection.SqlConnectionStringBuilder.ConnectionString);
                    dacServices.Message += dacServices_Message;
                    // Publish the package to the database with project-specific deployment options.
                    var dacDeployOptions = new DacDeployOptions { BlockOnPossibleDataLoss = false, GenerateSmartDefaults = true, CommandTimeout = DefaultConnectionTimeout };

                    // The type-based call replaces ExcludeObjectTypes and the version-based call
                    // sets the contributor, so neither overwrites the other's settings.
                    UpdateDacDeployOptionsByTargetDbType(stateData, dacDeployOptions);
                    UpdateDacDeployOptionsByTargetVersion(currentTargetVersion, dacDeployOptions);

                    // The true argument lets DacFx upgrade an existing database instead of
                    // refusing one that already exists.
                    dacServices.Deploy(package, sqlConnection.Connection.Database, true, dacDeployOptions);
                    dacServices.Message -= dacServices_Message;

                    WriteToLog($"Finished Deploying dacpac: '{dacpacSchemaFilePath}'");
                }
            }
        }

        /// <summary>
        /// Builds a fresh exclusion list on each call, so ExcludeObjectTypes holds only the types
        /// chosen here. Azure targets allow an incompatible platform and skip CLR types, server
        /// role membership, remote service bindings and linked servers. Other targets skip message
        /// types and partition functions.
        /// </summary>
        private void UpdateDacDeployOptionsByTargetDbType(DbInstallStateData stateData, DacDeployOptions dacDeployOptions)
        {
            var excludeObjectTypes = new List<ObjectType>();
            if (stateData.InstallDbProperties.DbType == InstallDbTypeEnum.Azure)
            {
                dacDeployOptions.AllowIncompatiblePlatform = true;

                excludeObjectTypes.Add(ObjectType.ClrUserDefinedTypes);
                excludeObjectTypes.Add(ObjectType.ServerRoleMembership);
                excludeObjectTypes.Add(ObjectType.RemoteServiceBindings);
                excludeObjectTypes.Add(ObjectType.LinkedServers);
            }
            else
            {
                excludeObjectTypes.Add(ObjectType.MessageTypes);
                excludeObjectTypes.Add(ObjectType.PartitionFunctions);
            }

            dacDeployOptions.ExcludeObjectTypes = excludeObjectTypes.ToArray();
        }

        /// <summary>
        /// Passes the folder version to the contributor as one key=value argument. The key is taken
        /// from DeploymentContributorArgumentParameterTypes.TargetVersion, and the value is the
        /// version text, such as 1.2.0.0.
        /// </summary>
        private static void UpdateDacDeployOptionsByTargetVersion(Version targetVersion, DacDeployOptions dacDeployOptions)
        {
            dacDeployOptions.AdditionalDeploymentContributors = DeploymentContributorExtName;
            dacDeployOptions.AdditionalDeploymentContributorArguments = $"{DeploymentContributorArgumentParameterTypes.TargetVersion}={targetVersion}";
        }

        /// <summary>
        /// Copies each DacFx message into the activity log while a deploy runs.
        /// </summary>
        private void dacServices_Message(object sender, DacMessageEventArgs e)
        {
            WriteToLog(e.Message.ToString());
        }

        /// <summary>
        /// Uses one opened connection for the whole list and runs the files in the given order,
        /// sending each file's full text as one command with no timeout. An empty list opens no
        /// connection. The first failing script throws and stops the rest.
        /// </summary>
        private void ExecuteScripts(InstallSqlConnection connection, List<string> scriptFiles)
        {
            if (!scriptFiles.Any())
            {
                return;
            }
            using (var sqlConnection = connection.BuildAndOpenSqlConnection())
            {
                foreach (var scriptFile in scriptFiles)
                {
                    WriteToLog($"Executing Script: '{scriptFile}'");
                    var sqlQuery = File.ReadAllText(scriptFile);
                    // if the script file is empty, the ExecuteNonQuery fails with incorrect command text
                    if (!string.IsNullOrWhiteSpace(sqlQuery))
                    {
                        // The script text is logged before it runs, so the log shows the content
                        // of a script that fails.
                        WriteToLog($"----Script content:{Environment.NewLine}{sqlQuery}{Environment.NewLine}----");
                        using (var command = sqlConnection.CreateCommandNoTimeout())
                        {
                            command.CommandText = sqlQuery;
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        private Version GetCurrentDbVersion(InstallSqlConnection connection)
        {
            using (var sqlConnection = connection.BuildAndOpenSqlConnection())
            using (var command = sqlConnection.CreateCommandNoTimeout())
            {
                command.CommandText = SelectVersionCommand;

                using (var dataReader = command.ExecuteReader())
                {
                    if (dataReader.HasRows && dataReader.Read())
                    {
                        int major = int.Parse(dataReader[0].ToString());
                        int minor = int.Parse(dataReader[1].ToString());
                        int build = int.Parse(dataReader[2].ToString());
                        int revision = int.Parse(dataReader[3].ToString());
                        return new Version(major, minor, build, revision);
                    }
                }
            }
            return CreateNoVersion();
        }

        /// <summary>
        /// Checks the folder before the server, so a missing path is reported without any
        /// connection attempt.
        /// </summary>
        private void ValidateBeforeInstall(string dbDataPath, InstallSqlConnection connection)
        {
            ValidateDbDataPath(dbDataPath);
            ValidateConnection(connection);
        }

        private void ValidateDbDataPath(string dbDataPath)
        {
            WriteToLog($"Validating DB Data path exists: {dbDataPath}");
            if (!Directory.Exists(dbDataPath))
            {
                var message = $"DB Data path not found: '{dbDataPath}'";
                throw new InstallHandlerException(InstallHandlerFailureReasonEnum.DataPathNotFound, message);
            }
            WriteToLog($"Success Validating DB Data path exists: {dbDataPath}");
        }

        /// <summary>
        /// Opens master with a one-second connect timeout only as a reachability check. Any failure
        /// becomes ConnectionToDbFailed, carrying the masked connection string and the full
        /// exception text.
        /// </summary>
        private void ValidateConnection(InstallSqlConnection connection)
        {
            try
            {
                WriteToLog("Validating Connection to Db");
                using (CreateInstallSqlConnectionToMaster(connection, 1).BuildAndOpenSqlConnection())
                {
                    //Validates that we can connect, no need to do more.
                }
            }
            catch (Exception ex)
            {
                var message = new StringBuilder();
                message.AppendLine("Validate Connection failed");
                message.AppendLine($"ConnectionString: {GetConnectionStringForLog(connection)}");
                message.AppendLine($"Error Message: {ex}");
                throw new InstallHandlerException(InstallHandlerFailureReasonEnum.ConnectionToDbFailed, message.ToString());
            }

            WriteToLog("Success Validating Connection to Db");

        }
        /// <summary>
        /// Works on a copy, so the caller's builder keeps its real password; an empty or absent
        /// password is left as it is.
        /// </summary>
        private static string GetConnectionStringForLog(InstallSqlConnection connection)
        {
            var builder = new SqlConnectionStringBuilder(connection.SqlConnectionStringBuilder.ConnectionString);
            if (!string.IsNullOrEmpty(builder.Password))
            {
                builder.Password = "*****";
            }
            return builder.ConnectionString;
        }
        /// <summary>
        /// Copies the whole connection string and swaps only the catalog to master, so credentials
        /// and other settings carry over.
        /// </summary>
        private SqlConnectionStringBuilder CreateSqlConnectionStringBuilderToMaster(InstallSqlConnection connection) 
        {

            return new SqlConnectionStringBuilder(connection.SqlConnectionStringBuilder.ConnectionString)
            {
                InitialCatalog = "master"
            };

        }
        /// <summary>
        /// Returns a new InstallSqlConnection, so setting its timeout does not touch the caller's
        /// builder. Without a timeout argument it inherits the caller's ConnectTimeout.
        /// </summary>
        private InstallSqlConnection CreateInstallSqlConnectionToMaster(InstallSqlConnection connection, int? timeout = null)
        {
            var masterConnection = new InstallSqlConnection()
            {
                SqlConnectionStringBuilder =
                    { ConnectionString = CreateSqlConnectionStringBuilderToMaster(connection).ConnectionString }
            };

            if (timeout != null)
            {
                masterConnection.SqlConnectionStringBuilder.ConnectTimeout = timeout.Value;
            }

            return masterConnection;
        }
        private Version CreateNoVersion()
        {
            return new Version(0,0,0,0);
        }
        #endregion

        #region LogReporting

        private void WriteToLogError(string message)
        {
            WriteToLog($"Error: {message}");
        }

        /// <summary>
        /// Only appends to the in-memory builder; nothing is written anywhere else.
        /// </summary>
        private void WriteToLog(string message)
        {
            _logStringBuilder.AppendLine(message);
        }

        private void ReportProgressChanged(string message)
        {

        }

        #endregion
    }
}
