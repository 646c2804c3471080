// Stand-in for the SQL Server cost database: a small TDS 7.4 server on localhost:1433 that runs
// every statement it receives, unchanged, on an in-process SQLite database seeded from seed.sql,
// and sends the rows back in SQL Server's wire format.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace StandIns
{
    public static class TdsServer
    {
        public const int Port = 1433;
        const int PacketSize = 4096;
        const int DecimalScale = 2;
        // Latin1_General_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime SqlEpoch = new(1900, 1, 1);
        static SqliteConnection database = null!;

        enum Column { NVarChar, BigInt, Decimal, DateTime }

        public static void Start(string seedFile)
        {
            database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            using (var command = database.CreateCommand())
            {
                // Tables live in "dbo", so both [dbo].[x] and x resolve.
                command.CommandText = "ATTACH ':memory:' AS dbo;" + File.ReadAllText(seedFile);
                command.ExecuteNonQuery();
            }
            Program.Listen(Port, Serve);
        }

        static async Task Serve(TcpClient client)
        {
            using var connection = client;
            var stream = client.GetStream();
            while (true)
            {
                var (type, data) = await ReadMessage(stream);
                if (data == null)
                {
                    return;
                }
                var reply = type switch
                {
                    0x12 => PreLogin(),
                    0x10 => Login(),
                    0x01 => Run(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), new()),
                    0x03 => Rpc(data),
                    _ => Done(new Tokens(), 0x0020, 0)
                };
                await Send(stream, reply);
            }
        }

        static async Task<(byte, byte[]?)> ReadMessage(NetworkStream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!await ReadExactly(stream, header))
                {
                    return (0, null);
                }
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!await ReadExactly(stream, body))
                {
                    return (0, null);
                }
                message.Write(body);
                if ((header[1] & 0x01) != 0)
                {
                    return (header[0], message.ToArray());
                }
            }
        }

        static async Task<bool> ReadExactly(NetworkStream stream, byte[] buffer)
        {
            try
            {
                await stream.ReadExactlyAsync(buffer);
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        static async Task Send(NetworkStream stream, byte[] reply)
        {
            byte packetId = 1;
            for (var offset = 0; offset == 0 || offset < reply.Length; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, reply.Length - offset);
                var last = offset + length >= reply.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(reply, offset, packet, 8, length);
                await stream.WriteAsync(packet);
            }
        }

        static byte[] PreLogin()
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS, then the terminator.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            var reply = new MemoryStream();
            var offset = options.Length * 5 + 1;
            for (byte i = 0; i < options.Length; i++)
            {
                var token = i == 3 ? (byte)4 : i;
                reply.Write(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (var option in options)
            {
                reply.Write(option);
            }
            return reply.ToArray();
        }

        static byte[] Login()
        {
            // Any login succeeds without the user, password or database being read, unlike SQL
            // Server, which checks the credentials and opens the requested database.
            var tokens = new Tokens();
            // The collation ENVCHANGE comes first: the client needs it before any nvarchar parameter.
            tokens.Write((byte)0xE3);
            tokens.Write((ushort)8);
            tokens.Write(new byte[] { 7, 5 });
            tokens.Write(Collation);
            tokens.Write((byte)0);
            var name = Encoding.Unicode.GetBytes("SQL Server");
            tokens.Write((byte)0xAD);
            tokens.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            tokens.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            tokens.Write(name);
            tokens.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            return Done(tokens, 0, 0);
        }

        // sp_executesql: @stmt, the declarations, then the values by name.
        static byte[] Rpc(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
            reader.ReadBytes(reader.ReadInt32() - 4);
            // The procedure name or id is skipped, so every RPC runs as if it were sp_executesql
            // with its first value as the statement; SQL Server runs the procedure the request
            // names.
            var nameLength = reader.ReadUInt16();
            if (nameLength != 0xFFFF)
            {
                reader.ReadBytes(nameLength * 2);
            }
            else
            {
                reader.ReadUInt16();
            }
            reader.ReadUInt16();
            var values = new List<(string Name, object? Value)>();
            while (reader.BaseStream.Position < data.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add((name, ReadValue(reader)));
            }
            return Run((string)values[0].Value!, values.Skip(2).ToList());
        }

        static object? ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0xE7:
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        var length = reader.ReadUInt16();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    }
                    // PLP: a total length, then chunks up to a zero-length one.
                    if (reader.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    var text = new StringBuilder();
                    for (var chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
                    {
                        text.Append(Encoding.Unicode.GetString(reader.ReadBytes(chunk)));
                    }
                    return text.ToString();
                case 0x63:
                    reader.ReadInt32();
                    reader.ReadBytes(5);
                    var textLength = reader.ReadInt32();
                    return textLength == -1 ? null : Encoding.Unicode.GetString(reader.ReadBytes(textLength));
                case 0x26:
                    reader.ReadByte();
                    return reader.ReadByte() switch
                    {
                        0 => null,
                        1 => (long)reader.ReadByte(),
                        2 => (long)reader.ReadInt16(),
                        4 => (long)reader.ReadInt32(),
                        _ => reader.ReadInt64()
                    };
                case 0x6F:
                    reader.ReadByte();
                    if (reader.ReadByte() == 0)
                    {
                        return null;
                    }
                    var days = reader.ReadInt32();
                    var ticks = reader.ReadUInt32();
                    return SqlEpoch.AddDays(days).AddTicks(ticks * TimeSpan.TicksPerSecond / 300);
                default:
                    // Only nvarchar, ntext, intn and datetimen parameters are read here; any other
                    // type, such as bit or decimal, ends in an error reply where SQL Server would
                    // accept it.
                    throw new NotSupportedException($"parameter type 0x{type:X2}");
            }
        }

        static byte[] Run(string sql, List<(string Name, object? Value)> parameters)
        {
            var tokens = new Tokens();
            var statement = string.Join(' ', sql.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // All clients share one SQLite connection under this lock, so their statements run one
            // at a time against one database, with none of the per-session transactions SQL Server
            // gives.
            lock (database)
            {
                try
                {
                    using var command = database.CreateCommand();
                    command.CommandText = sql;
                    foreach (var (name, value) in parameters)
                    {
                        command.Parameters.AddWithValue(name, value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : value ?? DBNull.Value);
                    }
                    using var reader = command.ExecuteReader();
                    var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToList();
                    var rows = new List<object?[]>();
                    while (reader.Read())
                    {
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                    }
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnType(declared[i], rows.Select(r => r[i]))).ToList();
                    WriteRows(tokens, reader, columns, rows);
                    Program.Log("sql", $"{statement} -> {rows.Count} row(s)");
                    // The DONE count is the number of rows returned, so an INSERT, UPDATE or
                    // DELETE reports 0 here, whereas SQL Server reports the rows it affected.
                    return Done(tokens, 0x0010, rows.Count);
                }
                catch (Exception ex) when (ex is SqliteException or NotSupportedException)
                {
                    Program.Log("sql", $"{statement} -> error: {ex.Message}");
                    var message = Encoding.Unicode.GetBytes(ex.Message);
                    tokens.Write((byte)0xAA);
                    tokens.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
                    // Every failure goes back as error 50000, state 1, class 16, with SQLite's
                    // message, rather than the number and text SQL Server gives for that error.
                    tokens.Write(50000);
                    tokens.Write(new byte[] { 1, 16 });
                    tokens.Write((ushort)(message.Length / 2));
                    tokens.Write(message);
                    tokens.Write(new byte[] { 0, 0 });
                    tokens.Write(1);
                    return Done(tokens, 0x0002, 0);
                }
            }
        }

        // The declared type decides where there is one; otherwise what every row holds.
        static Column ColumnType(string declared, IEnumerable<object?> values)
        {
            declared = declared.ToUpperInvariant();
            if (declared.Contains("DATE") || declared.Contains("TIME"))
            {
                return Column.DateTime;
            }
            if (declared.Contains("DECIMAL") || declared.Contains("NUMERIC"))
            {
                return Column.Decimal;
            }
            var present = values.Where(v => v != null).ToList();
            if (declared.Contains("CHAR") || declared.Contains("TEXT") || present.Count == 0 || present.Any(v => v is string))
            {
                return Column.NVarChar;
            }
            return present.Any(v => v is double) ? Column.Decimal : Column.BigInt;
        }

        static void WriteRows(Tokens tokens, SqliteDataReader reader, List<Column> columns, List<object?[]> rows)
        {
            tokens.Write((byte)0x81);
            tokens.Write((ushort)columns.Count);
            for (var i = 0; i < columns.Count; i++)
            {
                tokens.Write(0);
                tokens.Write((ushort)0x0001);
                // Every column is described as nvarchar(4000), bigint, decimal(38,2) or datetime,
                // so int, bit, float or datetime2 columns reach the client under these types,
                // unlike SQL Server, which sends each column's declared type.
                switch (columns[i])
                {
                    case Column.NVarChar:
                        tokens.Write((byte)0xE7);
                        tokens.Write((ushort)8000);
                        tokens.Write(Collation);
                        break;
                    case Column.BigInt:
                        tokens.Write(new byte[] { 0x26, 8 });
                        break;
                    case Column.Decimal:
                        tokens.Write(new byte[] { 0x6A, 17, 38, DecimalScale });
                        break;
                    case Column.DateTime:
                        tokens.Write(new byte[] { 0x6F, 8 });
                        break;
                }
                var name = reader.GetName(i);
                tokens.Write((byte)name.Length);
                tokens.Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (var row in rows)
            {
                tokens.Write((byte)0xD1);
                for (var i = 0; i < columns.Count; i++)
                {
                    WriteValue(tokens, columns[i], row[i]);
                }
            }
        }

        static void WriteValue(Tokens tokens, Column column, object? value)
        {
            if (value == null)
            {
                tokens.Write(column == Column.NVarChar ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                return;
            }
            switch (column)
            {
                case Column.NVarChar:
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                    tokens.Write((ushort)text.Length);
                    tokens.Write(text);
                    break;
                case Column.BigInt:
                    tokens.Write((byte)8);
                    tokens.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case Column.Decimal:
                    // Values are rounded to two decimal places whatever scale the column declares,
                    // where SQL Server keeps the declared scale.
                    var number = Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), DecimalScale);
                    var scaled = (UInt128)(Math.Abs(number) * 100m);
                    tokens.Write(new byte[] { 17, (byte)(number < 0 ? 0 : 1) });
                    tokens.Write((ulong)scaled);
                    tokens.Write((ulong)(scaled >> 64));
                    break;
                case Column.DateTime:
                    var date = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
                    tokens.Write((byte)8);
                    tokens.Write((date.Date - SqlEpoch).Days);
                    tokens.Write((uint)(date.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    break;
            }
        }

        static byte[] Done(Tokens tokens, ushort status, long rowCount)
        {
            tokens.Write((byte)0xFD);
            tokens.Write(status);
            tokens.Write((ushort)0);
            tokens.Write(rowCount);
            return ((MemoryStream)tokens.BaseStream).ToArray();
        }

        class Tokens() : BinaryWriter(new MemoryStream(), Encoding.Unicode);
    }
}
