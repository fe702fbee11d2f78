// A stand-in for SQL Server, for trying and testing Impexpdata where no SQL Server can be had.
// It listens on loopback and speaks just enough of the TDS protocol (no TLS) for System.Data.SqlClient
// to log in and call the four stored procedures of src/Impexpdata.Core/Impexpdata.sql, doing what they do
// on the Codes and Customers tables, kept in memory. Any login is taken; no SQL is parsed.
// Usage: dotnet run --project stubs/SqlServer -- [port] [codeId=codeName ...]
// The port is 1433 unless given; 0 takes a free one. The first line printed names the address listened on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    class Program
    {
        private const byte IntType = 0x26, StringType = 0xE7, DateTimeType = 0x6F;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // Customers rows by Id, each value as TDS carries it (null for NULL), in the order of these columns;
        // Customers_GetList adds CodeName, the last one.
        private static readonly (string Name, byte Type)[] Columns =
        {
            ("Id", IntType), ("Name", StringType), ("Notes", StringType), ("Code", IntType),
            ("DateImported", DateTimeType), ("DateExported", DateTimeType), ("CodeName", StringType)
        };
        private static readonly SortedDictionary<int, byte[][]> Customers = new SortedDictionary<int, byte[][]>();
        private static readonly Dictionary<int, byte[]> Codes = new Dictionary<int, byte[]>();

        static void Main(string[] args)
        {
            var port = 1433;
            foreach (var arg in args)
            {
                var code = arg.Split('=', 2);
                if (code.Length == 2)
                    Codes[int.Parse(code[0])] = Encoding.Unicode.GetBytes(code[1]);
                else
                    port = int.Parse(arg);
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, message) = ReadMessage(stream);
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        if (type == 0x12) // PRELOGIN: VERSION 16.0, ENCRYPTION 2 (not supported)
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        else if (type == 0x10) // LOGIN7
                            WriteLoginReply(w);
                        else if (type == 0x03) // RPC
                            lock (Customers)
                                Call(new BinaryReader(new MemoryStream(message)), w);
                        else
                            continue;
                        Send(stream, reply.ToArray());
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        private static (byte, byte[]) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var packet = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(packet);
                message.Write(packet);
            } while ((header[1] & 1) == 0);
            return (header[0], message.ToArray());
        }

        private static void Send(Stream stream, byte[] data)
        {
            // The packet size here is fixed at 8000 whatever the login asked for, whereas SQL
            // Server splits its replies by the size agreed at login.
            const int size = 8000 - 8; // the client's packet size, less the header
            for (var at = 0; at < data.Length; at += size)
            {
                var length = Math.Min(size, data.Length - at) + 8;
                var last = at + size >= data.Length ? 1 : 0;
                stream.Write(new byte[] { 0x04, (byte)last, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
                stream.Write(data, at, length - 8);
            }
        }

        private static void WriteLoginReply(BinaryWriter w)
        {
            w.Write((byte)0xE3); // ENVCHANGE: collation
            w.Write((short)8);
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            var program = Encoding.Unicode.GetBytes("SqlServer");
            w.Write((byte)0xAD); // LOGINACK: interface 1, TDS 7.4
            w.Write((short)(10 + program.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
            w.Write(program);
            w.Write(new byte[] { 16, 0, 0, 0 });
            // Only a collation change and the login acknowledgement are sent; SQL Server also
            // reports the database, language and packet size in ENVCHANGE tokens.
            WriteDone(w, 0xFD);
        }

        private static void Call(BinaryReader r, BinaryWriter w)
        {
            r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            var procedure = ReadName(r, r.ReadUInt16());
            r.ReadUInt16(); // option flags
            var values = new Dictionary<string, byte[]>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = ReadName(r, r.ReadByte());
                var status = r.ReadByte();
                var isString = r.ReadByte() == StringType;
                r.ReadBytes(isString ? 7 : 1); // max length, and a string's collation
                int length = isString ? r.ReadUInt16() : r.ReadByte();
                var value = length == (isString ? 0xFFFF : 0) ? null : r.ReadBytes(length);
                values[name] = status == 2 ? null : value; // 2: DEFAULT, which is NULL in all four procedures
            }

            switch (procedure)
            {
                case "Customers_LoadById":
                    Customers.TryGetValue(ToInt(values["@Id"]), out var customer);
                    WriteRows(w, 6, customer == null ? new byte[0][][] : new[] { customer });
                    break;
                case "Customers_Save":
                    var id = values["@Id"];
                    Customers.Add(ToInt(id), new[]
                    {
                        id, values["@Name"], values.GetValueOrDefault("@Notes"), values.GetValueOrDefault("@CodeId"),
                        values["@DateImported"], null
                    });
                    w.Write((byte)0xAC); // RETURNVALUE of @NewItemID: ordinal, name, status, user type, flags, type
                    w.Write((short)values.Keys.ToList().IndexOf("@NewItemID"));
                    WriteName(w, "@NewItemID");
                    w.Write(new byte[] { 1, 0, 0, 0, 0, 1, 0 });
                    WriteType(w, IntType);
                    WriteValue(w, IntType, id);
                    break;
                case "Customers_GetList":
                    WriteRows(w, 7, Customers.Values.Select(c =>
                        c.Append(c[3] == null ? null : Codes.GetValueOrDefault(ToInt(c[3]))).ToArray()));
                    break;
                case "Customers_UpdateExportDate":
                    if (Customers.TryGetValue(ToInt(values["@CustomerId"]), out var exported))
                        exported[5] = values["@DateExported"];
                    break;
                default:
                    // An unknown procedure here drops the connection and prints the message to
                    // standard error, whereas SQL Server sends an ERROR token to the client and
                    // keeps the connection open.
                    throw new InvalidOperationException("Could not find stored procedure " + procedure);
            }

            WriteDone(w, 0xFE);
        }

        private static void WriteRows(BinaryWriter w, int count, IEnumerable<byte[][]> rows)
        {
            w.Write((byte)0x81); // COLMETADATA: per column user type, flags (nullable), type, name
            w.Write((short)count);
            foreach (var column in Columns.Take(count))
            {
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                WriteType(w, column.Type);
                WriteName(w, column.Name);
            }

            foreach (var row in rows)
            {
                w.Write((byte)0xD1); // ROW
                for (var i = 0; i < count; i++)
                    WriteValue(w, Columns[i].Type, row[i]);
            }
        }

        private static void WriteType(BinaryWriter w, byte type)
        {
            w.Write(type);
            if (type == StringType)
            {
                w.Write((short)8000);
                w.Write(Collation);
            }
            else
                w.Write((byte)(type == IntType ? 4 : 8));
        }

        private static void WriteValue(BinaryWriter w, byte type, byte[] value)
        {
            if (type == StringType)
                w.Write((ushort)(value?.Length ?? 0xFFFF));
            else
                w.Write((byte)(value?.Length ?? 0));
            w.Write(value ?? new byte[0]);
        }

        private static void WriteDone(BinaryWriter w, byte token)
        {
            w.Write(token);
            // The status and row count are always zero here, whereas SQL Server sets the count
            // flag and the number of rows when NOCOUNT is off.
            w.Write(new byte[12]); // status, current command, row count
        }

        private static string ReadName(BinaryReader r, int chars)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
        }

        private static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        private static int ToInt(byte[] value)
        {
            return BitConverter.ToInt32(value);
        }
    }
}
