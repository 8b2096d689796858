// Stand-in for SQL Server (not the real engine): answers a batch from the stand-in's state, a few known
// queries by their text, and every other SELECT by its shape (its select list, no rows); it runs nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal class Reply
    {
        public List<ResultSet> Sets { get; } = new List<ResultSet>();
        public string NewDatabase { get; set; }
        public int ErrorNumber { get; set; }
        public string ErrorMessage { get; set; }
    }

    internal static class StandInAnswers
    {
        /// <summary>
        /// Queries answered from the stand-in's settings, by a piece of their text with its white space made single
        /// spaces; a piece that starts with ^ must start the batch.
        /// </summary>
        private static readonly (string Text, Func<StandInServer, string, ResultSet> Answer)[] Known =
        {
            ("SELECT SERVERPROPERTY('EngineEdition'), SERVERPROPERTY('productversion')", (s, t) => new ResultSet(
                new[] { "EngineEdition", "ProductVersion", "ProductLevel", "Edition", "SXI_PRESENT", "MicrosoftVersion" },
                new object[] { s.EngineEdition, s.ProductVersion.ToString(), "RTM", s.Edition, 1, s.MicrosoftVersion })),
            ("SERVERPROPERTY('EngineEdition') EngineEdition,", (s, t) => new ResultSet(
                new[] { "EngineEdition", "ProductVersion", "MicrosoftVersion" },
                new object[] { s.EngineEdition, s.ProductVersion.ToString(), s.MicrosoftVersion })),
            ("xp_msver", (s, t) => new ResultSet(new[] { "Index", "Name", "Internal_Value", "Character_Value" },
                new object[] { 1, "Platform", null, "NT x64" }, new object[] { 2, "WindowsVersion", 0, "10.0" },
                new object[] { 3, "ProcessorCount", 2, "2" }, new object[] { 4, "PhysicalMemory", 24576, "24576" },
                new object[] { 5, "FileDescription", null, "SQL Server Windows NT - 64 Bit" })),
            ("'max server memory (MB)'", (s, t) => Row(2147483647L)),
            ("SELECT CONVERT(NVARCHAR(36), CONTEXT_INFO())", (s, t) => Row(new object[] { null })),
            ("SELECT compatibility_level FROM sys.databases", (s, t) => Row((byte)160)),
            ("SELECT recovery_model_desc FROM sys.databases", (s, t) => Row("FULL")),
            ("SELECT state_desc FROM sys.databases", (s, t) => Row("ONLINE")),
            ("WHERE name = 'MAXDOP'", (s, t) => Row(0)),
            ("SELECT @filepath AS FilePath", (s, t) => Row("/var/opt/mssql/data/")),
            ("SELECT [database_id] FROM [sys].[databases] WHERE [name] = N'", (s, t) =>
                s.Databases.Contains(Regex.Match(t, @"\[name\] = N'((?:[^']|'')*)'").Groups[1].Value.Replace("''", "'"))
                    ? Row(5) : new ResultSet(new[] { "database_id" })),
            ("SELECT has_dbaccess(", (s, t) => Row(1)),
            ("SESSIONPROPERTY ('ANSI_NULLS')", (s, t) => Row(1, 1)),
            ("N'Collation') AS [Name]", (s, t) => Row("SQL_Latin1_General_CP1_CI_AS")),
            ("CAST(ISNULL(DATABASEPROPERTYEX(DB_NAME(), N'", (s, t) => Row(Regex.IsMatch(t, "N'(IsAutoCreateStatistics|IsAutoUpdateStatistics|IsFulltextEnabled)'"))),
            ("[sys].[filegroups] [fg] WITH(NOLOCK) WHERE [fg].[is_default] = 1", (s, t) => Row("PRIMARY")),
            ("AS N'HasBaselinePermissions'", (s, t) => new ResultSet(
                new[] { "HasBaselinePermissions", "IsDeniedObjectPermissions", "HasViewStatePermission" }, new object[] { true, false, true })),
            ("SELECT CURRENT_USER", (s, t) => Row("dbo")),
            ("SELECT SCHEMA_NAME()", (s, t) => Row("dbo")),
            ("^SELECT [c].[value] FROM [master].[dbo].[sysconfigures] AS [c] WITH (NOLOCK) WHERE [c].[config] = 1126", (s, t) => Row(1033)),
            ("^SELECT [c].[value] FROM [dbo].[sysconfigures] AS [c] WITH (NOLOCK) WHERE [c].[config] = 1126", (s, t) => Row(1033)),
        };

        private static ResultSet Row(params object[] values) => new ResultSet(values.Select(v => "").ToArray(), values);

        public static Reply Answer(StandInServer server, string database, string sql, List<string> args)
        {
            lock (server)
            {
                server.Batches.Add((database, sql));
                server.Log?.WriteLine($"[{database}] {(sql.Length > 2000 ? sql.Substring(0, 2000) + $"... ({sql.Length} characters)" : sql)}");
                var reply = new Reply();
                string text = sql.Trim(), flat = Regex.Replace(text, @"\s+", " ");
                Match match;
                // Any bracketed name is accepted and becomes the session's database, even one that
                // was never created, whereas SQL Server refuses to switch to a database that does
                // not exist.
                if ((match = Regex.Match(text, @"^use\s+\[((?:[^\]]|\]\])+)\]\s*;?$", RegexOptions.IgnoreCase)).Success)
                {
                    reply.NewDatabase = match.Groups[1].Value.Replace("]]", "]");
                }
                else if ((match = Regex.Match(text, @"^CREATE DATABASE \[((?:[^\]]|\]\])+)\]", RegexOptions.IgnoreCase)).Success)
                {
                    string name = match.Groups[1].Value.Replace("]]", "]");
                    if (!server.Databases.Add(name))
                    {
                        reply.ErrorNumber = 1801;
                        reply.ErrorMessage = $"Database '{name}' already exists. Choose a different database name.";
                    }
                }
                else if (text.Contains("SERVERPROPERTY('Edition') AS Edition"))
                {
                    reply.Sets.Add(new ResultSet(new[] { "Edition", "EngineEdition" }, new object[] { server.Edition, server.EngineEdition }));
                }
                else if (text.StartsWith("SELECT * FROM dbo.sysdatabases where name = @dbName"))
                {
                    var set = new ResultSet(new[] { "name" });
                    if (server.Databases.Contains(args.FirstOrDefault() ?? ""))
                    {
                        set.Rows.Add(new object[] { args[0] });
                    }
                    reply.Sets.Add(set);
                }
                else if (text.StartsWith("select top (1) Major,Minor,Build,Revision from DbVersion"))
                {
                    var set = new ResultSet(new[] { "Major", "Minor", "Build", "Revision" });
                    // This gives the highest version stored for the session's database, whatever
                    // ordering or filter follows in the query text, unlike SQL Server, which
                    // returns the row chosen by the query's own clauses.
                    if (server.DbVersions.TryGetValue(database, out List<Version> versions) && versions.Any())
                    {
                        Version v = versions.Max();
                        set.Rows.Add(new object[] { v.Major, v.Minor, v.Build, v.Revision });
                    }
                    reply.Sets.Add(set);
                }
                else if ((match = Regex.Match(text, @"insert into DbVersion\(Major,Minor,Build,Revision\)\s*Values\((\d+),(\d+),(\d+),(\d+)\)")).Success)
                {
                    var version = new Version(string.Join(".", match.Groups.Cast<Group>().Skip(1).Select(g => g.Value)));
                    if (!server.DbVersions.TryGetValue(database, out List<Version> versions))
                    {
                        server.DbVersions[database] = versions = new List<Version>();
                    }
                    if (!versions.Contains(version))
                    {
                        versions.Add(version);
                    }
                }
                else if (Known.FirstOrDefault(k => k.Text[0] == '^' ? flat.StartsWith(k.Text.Substring(1)) : flat.Contains(k.Text)) is var known && known.Text != null)
                {
                    reply.Sets.Add(known.Answer(server, text));
                }
                else
                {
                    reply.Sets.AddRange(ByShape(text));
                }
                return reply;
            }
        }

        /// <summary>One result set per row-returning SELECT of the batch, with no rows; one row of neutral values without FROM.</summary>
        private static IEnumerable<ResultSet> ByShape(string sql)
        {
            TSqlFragment script = new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
            // A batch the parser rejects gets no result set and no error message, whereas SQL
            // Server reports an error for T-SQL it cannot parse.
            if (errors.Count > 0)
            {
                return Enumerable.Empty<ResultSet>();
            }
            return ((TSqlScript)script).Batches.SelectMany(b => b.Statements).OfType<SelectStatement>()
                .Where(s => s.Into == null)
                .Select(s => First(s.QueryExpression))
                .OfType<QuerySpecification>()
                .Where(q => !q.SelectElements.OfType<SelectSetVariable>().Any())
                .Select(Shape);
        }

        private static QueryExpression First(QueryExpression query)
        {
            switch (query)
            {
                case BinaryQueryExpression binary: return First(binary.FirstQueryExpression);
                case QueryParenthesisExpression parenthesis: return First(parenthesis.QueryExpression);
                default: return query;
            }
        }

        private static ResultSet Shape(QuerySpecification query)
        {
            var columns = query.SelectElements.Select(e => e is SelectScalarExpression s
                ? s.ColumnName?.Value ?? (s.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? ""
                : "").ToArray();
            var set = new ResultSet(columns);
            // A SELECT without FROM gets one row of placeholder values from Neutral instead of the
            // values SQL Server computes from its expressions; a SELECT with FROM gets no rows at
            // all.
            if (query.FromClause == null)
            {
                set.Rows.Add(query.SelectElements.Select(e => Neutral((e as SelectScalarExpression)?.Expression)).ToArray());
            }
            return set;
        }

        private static object Neutral(ScalarExpression expression)
        {
            string type = (expression as CastCall)?.DataType.Name.BaseIdentifier.Value
                ?? (expression as ConvertCall)?.DataType.Name.BaseIdentifier.Value ?? "";
            switch (type.ToLowerInvariant())
            {
                case "bit": return false;
                case "int": return 0;
                default: return expression is IntegerLiteral ? (object)0 : null;
            }
        }
    }
}
