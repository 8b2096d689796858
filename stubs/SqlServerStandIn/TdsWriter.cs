// Stand-in for SQL Server (not the real engine): writes the TDS 7.4 tokens that its answers need.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>One result set: column names and rows; a column's TDS type follows its first non-null value.</summary>
    public class ResultSet
    {
        public ResultSet(string[] columns, params object[][] rows)
        {
            Columns = columns;
            Rows = new List<object[]>(rows);
        }

        public string[] Columns { get; }
        public List<object[]> Rows { get; }
    }

    internal class TdsWriter
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream _stream = new MemoryStream();

        public byte[] ToArray() => _stream.ToArray();

        public void Byte(int value) => _stream.WriteByte((byte)value);

        public void Bytes(byte[] value) => _stream.Write(value, 0, value.Length);

        public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));

        public void Int(int value) => Bytes(BitConverter.GetBytes(value));

        public void BVarChar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void BVarByte(byte[] value)
        {
            Byte(value.Length);
            Bytes(value);
        }

        /// <summary>Writes a token whose body starts with its 2-byte length.</summary>
        public void Sized(int token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            byte[] bytes = inner.ToArray();
            Byte(token);
            UShort(bytes.Length);
            Bytes(bytes);
        }

        public void EnvChange(int type, string newValue, string oldValue) =>
            Sized(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });

        public void EnvChange(int type, byte[] newValue, byte[] oldValue) =>
            Sized(0xE3, w => { w.Byte(type); w.BVarByte(newValue); w.BVarByte(oldValue); });

        public void Collation7() => EnvChange(7, Collation, new byte[0]);

        /// <summary>ERROR (0xAA) or INFO (0xAB) token.</summary>
        public void Message(int token, int number, int severity, string text) =>
            Sized(token, w =>
            {
                w.Int(number);
                w.Byte(1);
                w.Byte(severity);
                w.UShort(text.Length);
                w.Bytes(Encoding.Unicode.GetBytes(text));
                // Every message gives STANDIN as the server name, unlike SQL Server, which reports
                // its own name.
                w.BVarChar("STANDIN");
                w.BVarChar("");
                w.Int(1);
            });

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(int token, int status, long count = 0)
        {
            Byte(token);
            UShort(status);
            UShort(0xC1);
            Bytes(BitConverter.GetBytes(count));
        }

        public void Results(ResultSet set)
        {
            Byte(0x81);
            UShort(set.Columns.Length);
            var samples = new object[set.Columns.Length];
            for (int i = 0; i < set.Columns.Length; i++)
            {
                object sample = null;
                foreach (object[] row in set.Rows)
                {
                    sample = sample ?? row[i];
                }
                samples[i] = sample;
                Int(0);
                UShort(1);
                // Only bool, byte, int and long values get their own column types. Every other
                // value, and a column that holds only nulls, is sent as a string column, whereas
                // SQL Server sends each column's declared type.
                switch (sample)
                {
                    case bool _: Byte(0x68); Byte(1); break;
                    case byte _: Byte(0x26); Byte(1); break;
                    case int _: Byte(0x26); Byte(4); break;
                    case long _: Byte(0x26); Byte(8); break;
                    default: Byte(0xE7); UShort(8000); Bytes(Collation); break;
                }
                BVarChar(set.Columns[i]);
            }
            foreach (object[] row in set.Rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    Value(row[i], samples[i]);
                }
            }
        }

        private void Value(object value, object sample)
        {
            if (value == null && (sample == null || sample is string))
            {
                UShort(0xFFFF);
                return;
            }
            switch (value)
            {
                case bool b: Byte(1); Byte(b ? 1 : 0); break;
                case byte b: Byte(1); Byte(b); break;
                case int i: Byte(4); Int(i); break;
                case long l: Byte(8); Bytes(BitConverter.GetBytes(l)); break;
                case string s: UShort(s.Length * 2); Bytes(Encoding.Unicode.GetBytes(s)); break;
                default: Byte(0); break;
            }
        }
    }
}
