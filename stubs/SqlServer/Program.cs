// Stand-in for SQL Server, which can't be had here; it is not SQL Server. A console program that
// speaks enough TDS for SqlClient: prelogin (encryption not supported), login, SQL batches, one
// result set (integers as int, other values as nvarchar) or an error. Each batch's text runs on a
// SQLite database file attached as schema dbo, through Mono.Data.Sqlite.
// usage: mono SqlServerStandIn.exe PORT DATABASE-FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private const byte PreLogin = 0x12, Login = 0x10, SqlBatch = 0x01, TabularResult = 0x04;

        private static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0] + " for " + args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[1])).Start();
            }
        }

        private static void Serve(TcpClient client, string database)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (SqliteConnection sqlite = new SqliteConnection("Data Source=:memory:"))
            {
                sqlite.Open();
                using (SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @file AS dbo", sqlite))
                {
                    attach.Parameters.AddWithValue("@file", database);
                    attach.ExecuteNonQuery();
                }
                byte type;
                byte[] message;
                while ((message = Read(stream, out type)) != null)
                {
                    // Any other message type gets no reply, whereas SQL Server answers it. This
                    // includes RPC requests, which SqlClient uses for commands with parameters.
                    if (type == PreLogin)
                        Send(stream, PreLoginResponse());
                    else if (type == Login)
                        Send(stream, LoginAck());
                    else if (type == SqlBatch)
                        // the batch's text follows its ALL_HEADERS, whose first four bytes give their length
                        Send(stream, Run(sqlite, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0))));
                }
            }
        }

        /// <summary>Reads a message's packets up to the last one; null when the client has gone.</summary>
        private static byte[] Read(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        /// <summary>Sends a tabular result in packets of at most 4096 bytes.</summary>
        private static void Send(Stream stream, byte[] payload)
        {
            byte id = 1;
            for (int offset = 0; offset < payload.Length || offset == 0; offset += 4088)
            {
                int length = Math.Min(4088, payload.Length - offset);
                bool last = offset + length == payload.Length;
                stream.Write(new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 }, 0, 8);
                stream.Write(payload, offset, length);
                if (last)
                    break;
            }
        }

        private static byte[] PreLoginResponse()
        {
            // options VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS, then their data
            return new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 };
        }

        private static byte[] LoginAck()
        {
            // Accepts any user and password without reading the login message and answers only
            // with LOGINACK and DONE. SQL Server checks the credentials and also sends environment
            // changes, such as the database and packet size.
            return Tokens(w =>
            {
                byte[] ack = Tokens(a =>
                {
                    a.Write((byte)1);                                   // interface: T-SQL
                    a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });     // TDS 7.4
                    BVarChar(a, "SQL Server stand-in");
                    a.Write(new byte[] { 16, 0, 0, 0 });
                });
                w.Write((byte)0xAD);
                w.Write((ushort)ack.Length);
                w.Write(ack);
                Done(w, 0, 0);
            });
        }

        private static byte[] Run(SqliteConnection sqlite, string sql)
        {
            List<object[]> rows = new List<object[]>();
            string[] names;
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, sqlite))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Only the batch's first result set is read, whereas SQL Server returns one
                    // for each SELECT. The text also runs as SQLite SQL, so T-SQL syntax that
                    // SQLite lacks fails.
                    names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    while (reader.Read())
                    {
                        object[] values = new object[names.Length];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                }
            }
            catch (SqliteException ex)
            {
                return Tokens(w => { Error(w, ex.Message); Done(w, 0x02, 0); });
            }
            // A column goes out as int only if every value in it is null or an integer. Any other
            // column, reals and dates included, goes out as nvarchar text, whereas SQL Server
            // sends each column's own type.
            bool[] integer = names.Select((name, i) => rows.All(r => r[i] is DBNull || r[i] is long || r[i] is int)).ToArray();
            return Tokens(w =>
            {
                if (names.Length > 0)
                {
                    w.Write((byte)0x81);                                // COLMETADATA
                    w.Write((ushort)names.Length);
                    for (int i = 0; i < names.Length; i++)
                    {
                        w.Write(0);                                     // user type
                        w.Write((ushort)0x0001);                        // nullable
                        if (integer[i])
                            w.Write(new byte[] { 0x26, 4 });            // INTN(4)
                        else
                            w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); // NVARCHAR(4000), collation
                        BVarChar(w, names[i]);
                    }
                    foreach (object[] row in rows)
                    {
                        w.Write((byte)0xD1);                            // ROW
                        for (int i = 0; i < names.Length; i++)
                        {
                            if (integer[i] && row[i] is DBNull)
                                w.Write((byte)0);
                            else if (integer[i])
                            {
                                w.Write((byte)4);
                                w.Write(Convert.ToInt32(row[i]));
                            }
                            else if (row[i] is DBNull)
                                w.Write((ushort)0xFFFF);
                            else
                            {
                                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                                w.Write((ushort)text.Length);
                                w.Write(text);
                            }
                        }
                    }
                }
                Done(w, 0x10, rows.Count);
            });
        }

        private static void Error(BinaryWriter w, string message)
        {
            byte[] error = Tokens(e =>
            {
                e.Write(50000);                                         // number
                e.Write((byte)1);                                       // state
                e.Write((byte)16);                                      // class
                e.Write((ushort)message.Length);
                e.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(e, "SQL Server stand-in");
                BVarChar(e, "");
                e.Write(1);                                             // line
            });
            w.Write((byte)0xAA);
            w.Write((ushort)error.Length);
            w.Write(error);
        }

        private static void Done(BinaryWriter w, ushort status, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(rowCount);
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            MemoryStream tokens = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(tokens))
                write(w);
            return tokens.ToArray();
        }
    }
}
