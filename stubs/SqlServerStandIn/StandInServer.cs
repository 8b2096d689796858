// Stand-in for SQL Server (not the real engine): a TDS 7.4 listener on 127.0.0.1 that executes no SQL.
// It keeps its databases, the DbVersion rows per database and the record of every batch, and answers from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public class StandInServer : IDisposable
    {
        private readonly TcpListener _listener;

        public StandInServer(int port, string password, bool azure, IEnumerable<string> databases)
        {
            Password = password;
            Azure = azure;
            Databases = new HashSet<string>(new[] { "master", "tempdb", "model", "msdb" }.Concat(databases),
                StringComparer.OrdinalIgnoreCase);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        public int Port { get; }
        public string Password { get; }
        public bool Azure { get; }
        public HashSet<string> Databases { get; }
        public Dictionary<string, List<Version>> DbVersions { get; } = new Dictionary<string, List<Version>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every batch and RPC statement received, in order, with the database it ran in.</summary>
        public List<(string Database, string Sql)> Batches { get; } = new List<(string Database, string Sql)>();

        /// <summary>Where each received batch is printed; none when null.</summary>
        public TextWriter Log { get; set; }

        public string Edition => Azure ? "SQL Azure" : "Developer Edition (64-bit)";
        public int EngineEdition => Azure ? 5 : 3;
        public Version ProductVersion => Azure ? new Version(12, 0, 2000, 8) : new Version(16, 0, 4000, 1);
        public int MicrosoftVersion => (ProductVersion.Major << 24) | ProductVersion.Build;

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() =>
                {
                    using (client)
                    {
                        try
                        {
                            new Session(this, client.GetStream()).Run();
                        }
                        catch (IOException)
                        {
                            // the client went away
                        }
                    }
                });
            }
        }

        private class Session
        {
            private readonly StandInServer _server;
            private readonly Stream _stream;
            private int _packetSize = 4096;
            private string _loginDatabase;

            public Session(StandInServer server, Stream stream)
            {
                _server = server;
                _stream = stream;
            }

            public string Database { get; set; }

            public void Run()
            {
                while (ReadMessage(out int type, out int status, out byte[] data))
                {
                    if ((status & 0x18) != 0)
                    {
                        Database = _loginDatabase; // pooled connection reset
                    }
                    var w = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: if (!Login(w, data)) { Send(w); return; } break;
                        case 0x01: Answer(w, Encoding.Unicode.GetString(data, Headers(data), data.Length - Headers(data)), null, false); break;
                        case 0x03: Rpc(w, data); break;
                        case 0x0E: Transaction(w, BitConverter.ToUInt16(data, Headers(data))); break;
                        default: w.Done(0xFD, type == 0x06 ? 0x20 : 0); break;
                    }
                    Send(w);
                }
            }

            private static int Headers(byte[] data) => BitConverter.ToInt32(data, 0);

            private bool ReadMessage(out int type, out int status, out byte[] data)
            {
                var message = new MemoryStream();
                var header = new byte[8];
                type = status = 0;
                do
                {
                    if (!ReadExactly(header))
                    {
                        data = null;
                        return false;
                    }
                    type = header[0];
                    status |= header[1];
                    var body = new byte[(header[2] << 8 | header[3]) - 8];
                    ReadExactly(body);
                    message.Write(body, 0, body.Length);
                } while ((header[1] & 0x01) == 0);
                data = message.ToArray();
                return true;
            }

            private bool ReadExactly(byte[] buffer)
            {
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = _stream.Read(buffer, read, buffer.Length - read);
                    if (n == 0)
                    {
                        return false;
                    }
                    read += n;
                }
                return true;
            }

            private void Send(TdsWriter w)
            {
                byte[] data = w.ToArray();
                int chunk = _packetSize - 8, packetId = 1;
                for (int offset = 0; offset == 0 || offset < data.Length; offset += chunk)
                {
                    int length = Math.Min(chunk, data.Length - offset);
                    bool last = offset + length >= data.Length;
                    var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 1, (byte)packetId++, 0 };
                    _stream.Write(header, 0, 8);
                    _stream.Write(data, offset, length);
                }
                _stream.Flush();
            }

            /// <summary>
            /// The client's pre-login data is never passed here, so every client gets the same
            /// reply, built from ProductVersion alone, whereas SQL Server answers the options that
            /// the client sends.
            /// </summary>
            private void PreLogin(TdsWriter w)
            {
                Version v = _server.ProductVersion;
                var options = new[]
                {
                    new byte[] { (byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build, 0, (byte)v.Revision },
                    new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 }
                };
                int offset = options.Length * 5 + 1;
                for (int i = 0; i < options.Length; i++)
                {
                    w.Bytes(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                    offset += options[i].Length;
                }
                w.Byte(0xFF);
                foreach (byte[] option in options)
                {
                    w.Bytes(option);
                }
            }

            private bool Login(TdsWriter w, byte[] data)
            {
                string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
                string user = Field(40);
                byte[] password = data.Skip(BitConverter.ToUInt16(data, 44)).Take(BitConverter.ToUInt16(data, 46) * 2)
                    .Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray();
                string database = Field(68);
                database = database.Length == 0 ? "master" : database;
                if (!_server.Databases.Contains(database))
                {
                    w.Message(0xAA, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                }
                // Only the one password given to the constructor is checked, whatever the user
                // name, whereas SQL Server checks each login's own credentials.
                if (!_server.Databases.Contains(database) || Encoding.Unicode.GetString(password) != _server.Password)
                {
                    w.Message(0xAA, 18456, 14, $"Login failed for user '{user}'.");
                    w.Done(0xFD, 0x02);
                    return false;
                }

                _packetSize = BitConverter.ToInt32(data, 8);
                Database = _loginDatabase = database;
                w.EnvChange(1, database, "master");
                w.Message(0xAB, 5701, 0, $"Changed database context to '{database}'.");
                w.Collation7();
                w.EnvChange(2, "us_english", "");
                Version v = _server.ProductVersion;
                w.Sized(0xAD, x =>
                {
                    x.Byte(1);
                    x.Bytes(new byte[] { 0x74, 0, 0, 0x04 });
                    x.BVarChar("Microsoft SQL Server");
                    x.Bytes(new[] { (byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build });
                });
                w.EnvChange(4, _packetSize.ToString(), "4096");
                w.Done(0xFD, 0);
                return true;
            }

            /// <summary>
            /// Transaction requests only echo the same fixed descriptor. Nothing is held open or
            /// undone, and databases and DbVersion rows recorded before a rollback stay, unlike SQL
            /// Server, which gives each transaction its own descriptor and undoes rolled-back work.
            /// </summary>
            private void Transaction(TdsWriter w, int request)
            {
                var descriptor = BitConverter.GetBytes(1L);
                switch (request)
                {
                    case 5: w.EnvChange(8, descriptor, new byte[0]); break;
                    case 7: w.EnvChange(9, new byte[0], descriptor); break;
                    case 8: w.EnvChange(10, new byte[0], descriptor); break;
                }
                w.Done(0xFD, 0);
            }

            /// <summary>
            /// Only sp_executesql runs its first parameter as SQL. For any other procedure, its
            /// name itself is passed on as the SQL text, whereas SQL Server runs the named
            /// procedure with its parameters.
            /// </summary>
            private void Rpc(TdsWriter w, byte[] data)
            {
                int p = Headers(data);
                int nameLength = BitConverter.ToUInt16(data, p);
                string procedure = nameLength == 0xFFFF ? "sp_executesql" : Encoding.Unicode.GetString(data, p + 2, nameLength * 2);
                p += nameLength == 0xFFFF ? 4 : 2 + nameLength * 2;
                p += 2;
                var values = new List<string>();
                while (p < data.Length && ReadParameter(data, ref p, out string value))
                {
                    values.Add(value);
                }
                bool isExecuteSql = procedure == "sp_executesql" && values.Count > 0;
                Answer(w, isExecuteSql ? values[0] : procedure, isExecuteSql ? values.Skip(2).ToList() : values, true);
            }

            /// <summary>Reads one nvarchar RPC parameter; false at any other type.</summary>
            private static bool ReadParameter(byte[] data, ref int p, out string value)
            {
                p += 1 + data[p] * 2 + 1;
                value = null;
                if (data[p] != 0xE7)
                {
                    return false;
                }
                int max = BitConverter.ToUInt16(data, p + 1);
                p += 8;
                var bytes = new MemoryStream();
                if (max == 0xFFFF)
                {
                    bool isNull = BitConverter.ToUInt64(data, p) == ulong.MaxValue;
                    p += 8;
                    for (int chunk = isNull ? 0 : BitConverter.ToInt32(data, p); chunk > 0; chunk = BitConverter.ToInt32(data, p))
                    {
                        bytes.Write(data, p + 4, chunk);
                        p += 4 + chunk;
                    }
                    p += isNull ? 0 : 4;
                }
                else
                {
                    int length = BitConverter.ToUInt16(data, p);
                    p += 2;
                    if (length != 0xFFFF)
                    {
                        bytes.Write(data, p, length);
                        p += length;
                    }
                }
                value = Encoding.Unicode.GetString(bytes.ToArray());
                return true;
            }

            private void Answer(TdsWriter w, string sql, List<string> args, bool rpc)
            {
                Reply reply = StandInAnswers.Answer(_server, Database, sql, args ?? new List<string>());
                if (reply.NewDatabase != null)
                {
                    w.EnvChange(1, reply.NewDatabase, Database);
                    w.Message(0xAB, 5701, 0, $"Changed database context to '{reply.NewDatabase}'.");
                    Database = reply.NewDatabase;
                }
                if (reply.ErrorNumber != 0)
                {
                    w.Message(0xAA, reply.ErrorNumber, 16, reply.ErrorMessage);
                }
                foreach (ResultSet set in reply.Sets)
                {
                    w.Results(set);
                    w.Done(rpc ? 0xFF : 0xFD, 0x11, set.Rows.Count);
                }
                int status = reply.ErrorNumber != 0 ? 0x02 : 0;
                if (rpc)
                {
                    w.Byte(0x79);
                    w.Int(0);
                }
                w.Done(rpc ? 0xFE : 0xFD, status);
            }
        }
    }
}
