// One client connection of the SQL Server stand-in: TDS 7.x messages in, PostgreSQL statements out.
using System.Buffers.Binary;
using System.Data;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public sealed class TdsSession
{
    private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06,
        TransactionManager = 0x0E, TabularResult = 0x04;
    private const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const int PacketSize = 4096;

    // Latin1_General_CI_AS
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly Stream _stream;
    private readonly string _postgres;
    private NpgsqlConnection _connection;
    private string _database = "";
    private uint _tdsVersion = 0x74000004;
    private long _transaction;
    private long _lastRowCount;
    private readonly MemoryStream _out = new MemoryStream();

    public TdsSession(Stream stream, string postgres)
    {
        _stream = stream;
        _postgres = postgres;
    }

    public async Task RunAsync()
    {
        try
        {
            while (true)
            {
                var (type, payload) = await ReadMessageAsync();
                switch (type)
                {
                    case PreLogin: WritePreLogin(); break;
                    case Login7: await LoginAsync(payload); break;
                    case SqlBatch: await BatchAsync(payload); break;
                    case Rpc: await RpcAsync(payload); break;
                    case TransactionManager: await TransactionAsync(payload); break;
                    // Only a DONE with the attention flag is sent, and nothing is cancelled,
                    // because each request here is answered in full before the next message is
                    // read. SQL Server instead cancels the batch that is running.
                    case Attention: WriteDone(0xFD, DoneAttention, 0); break;
                    default: throw new InvalidDataException($"TDS message type 0x{type:X2} is not supported");
                }
                await FlushAsync();
            }
        }
        finally
        {
            _connection?.Dispose();
        }
    }

    // ---- messages ----

    private async Task<(byte type, byte[] payload)> ReadMessageAsync()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type;
        while (true)
        {
            await _stream.ReadExactlyAsync(header);
            type = header[0];
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[length - 8];
            await _stream.ReadExactlyAsync(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                break;
            }
        }
        return (type, payload.ToArray());
    }

    private async Task FlushAsync()
    {
        byte[] data = _out.ToArray();
        _out.SetLength(0);
        byte packetId = 1;
        for (int offset = 0; offset < data.Length || offset == 0; packetId++)
        {
            int size = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[size + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(offset + size >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId;
            Array.Copy(data, offset, packet, 8, size);
            await _stream.WriteAsync(packet);
            offset += size;
            if (size == 0)
            {
                break;
            }
        }
        await _stream.FlushAsync();
    }

    private void WritePreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS
        byte[][] options = { new byte[] { 13, 0, 0x10, 0x00, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        int offset = tokens.Length * 5 + 1;
        foreach (var (token, option) in tokens.Zip(options))
        {
            _out.WriteByte(token);
            WriteUInt16BigEndian((ushort)offset);
            WriteUInt16BigEndian((ushort)option.Length);
            offset += option.Length;
        }
        _out.WriteByte(0xFF);
        foreach (var option in options)
        {
            _out.Write(option);
        }
    }

    private async Task LoginAsync(byte[] login)
    {
        uint clientVersion = BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(4));
        _tdsVersion = clientVersion >= 0x74000004 ? 0x74000004u : 0x730B0003u;
        string user = LoginString(login, 40);
        string password = LoginPassword(login);
        _database = LoginString(login, 68);
        try
        {
            var builder = new NpgsqlConnectionStringBuilder(_postgres)
            {
                Username = user,
                Password = password,
                Database = _database.Length == 0 ? user : _database,
                Pooling = false
            };
            _connection = new NpgsqlConnection(builder.ConnectionString);
            await _connection.OpenAsync();
            await using (var schema = new NpgsqlCommand("CREATE SCHEMA IF NOT EXISTS dbo", _connection))
            {
                await schema.ExecuteNonQueryAsync();
            }
        }
        catch (Exception e) when (e is NpgsqlException or ArgumentException)
        {
            WriteError(18456, 14, $"Login failed for user '{user}'. {e.Message}");
            WriteDone(0xFD, DoneError, 0);
            return;
        }
        WriteEnvChange(1, Ucs2(_database), Ucs2("master"), true);
        WriteEnvChange(7, Collation, Array.Empty<byte>(), false);
        // The packet size the client asks for in LOGIN7 is ignored, and 4096 is always announced.
        // SQL Server adopts the requested size within its limits.
        WriteEnvChange(4, Ucs2(PacketSize.ToString()), Ucs2(PacketSize.ToString()), true);
        byte[] name = Ucs2("Microsoft SQL Server");
        _out.WriteByte(0xAD);
        WriteUInt16((ushort)(1 + 4 + 1 + name.Length + 4));
        _out.WriteByte(1);
        WriteUInt32BigEndian(_tdsVersion);
        _out.WriteByte((byte)(name.Length / 2));
        _out.Write(name);
        _out.Write(new byte[] { 13, 0, 0x10, 0x00 });
        WriteDone(0xFD, DoneFinal, 0);
    }

    private static string LoginString(byte[] login, int at)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at));
        int chars = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2));
        return Encoding.Unicode.GetString(login, offset, chars * 2);
    }

    private static string LoginPassword(byte[] login)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44));
        int chars = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46));
        var bytes = new byte[chars * 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            int b = login[offset + i] ^ 0xA5;
            bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        return Encoding.Unicode.GetString(bytes);
    }

    private static int SkipAllHeaders(byte[] payload)
    {
        return (int)BinaryPrimitives.ReadUInt32LittleEndian(payload);
    }

    private async Task BatchAsync(byte[] payload)
    {
        int start = SkipAllHeaders(payload);
        string sql = Encoding.Unicode.GetString(payload, start, payload.Length - start);
        bool ok = await ExecuteAsync(sql, new Dictionary<string, TdsValue>(), 0xFD);
        WriteDone(0xFD, ok ? DoneFinal : DoneError, 0);
    }

    private async Task RpcAsync(byte[] payload)
    {
        var reader = new TdsReader(payload, SkipAllHeaders(payload));
        int nameLength = reader.UInt16();
        string procedure = nameLength == 0xFFFF ? ProcedureName(reader.UInt16()) : reader.Ucs2(nameLength);
        reader.UInt16(); // option flags
        var parameters = new List<(string name, TdsValue value)>();
        while (!reader.End && reader.Peek() != 0xFF && reader.Peek() != 0x80)
        {
            string name = reader.Ucs2(reader.Byte());
            // The status flags are discarded, so output parameters are treated like input
            // parameters and their values are never returned.
            reader.Byte(); // status flags
            parameters.Add((name, reader.Value()));
        }
        bool ok;
        // Only sp_executesql runs here; any other procedure, including sp_prepexec, gets error
        // 2812. SQL Server runs its system procedures and user procedures.
        if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && parameters.Count > 0)
        {
            // The second parameter, the declaration list, is skipped, so types come only from each
            // value's TYPE_INFO. SQL Server converts the values to the declared types.
            var named = parameters.Skip(2).ToDictionary(x => x.name, x => x.value, StringComparer.OrdinalIgnoreCase);
            ok = await ExecuteAsync((string)parameters[0].value.Value, named, 0xFF);
        }
        else
        {
            WriteError(2812, 16, $"Could not find stored procedure '{procedure}'.");
            ok = false;
        }
        // The return status is always 0, and no RETURNVALUE tokens follow. SQL Server sends back
        // the procedure's real status and its output parameters.
        _out.WriteByte(0x79);
        WriteUInt32(0);
        WriteDone(0xFE, ok ? DoneFinal : DoneError, 0);
    }

    private static string ProcedureName(int id)
    {
        return id switch { 10 => "sp_executesql", 13 => "sp_prepexec", _ => "procedure " + id };
    }

    private async Task TransactionAsync(byte[] payload)
    {
        var reader = new TdsReader(payload, SkipAllHeaders(payload));
        int request = reader.UInt16();
        byte[] descriptor = BitConverter.GetBytes(_transaction);
        switch (request)
        {
            case 5: // begin
                await ExecuteRawAsync("BEGIN");
                _transaction = Environment.TickCount64 | 1;
                WriteEnvChange(8, BitConverter.GetBytes(_transaction), Array.Empty<byte>(), false);
                break;
            case 7: // commit
                await ExecuteRawAsync("COMMIT");
                _transaction = 0;
                WriteEnvChange(9, Array.Empty<byte>(), descriptor, false);
                break;
            case 8: // rollback
                await ExecuteRawAsync("ROLLBACK");
                _transaction = 0;
                WriteEnvChange(10, Array.Empty<byte>(), descriptor, false);
                break;
            // Any other request, such as save or promote, gets error 3906 here, whereas SQL Server
            // handles those requests.
            default:
                WriteError(3906, 16, $"Transaction request {request} is not supported.");
                WriteDone(0xFD, DoneError, 0);
                return;
        }
        WriteDone(0xFD, DoneFinal, 0);
    }

    private async Task ExecuteRawAsync(string sql)
    {
        await using var command = new NpgsqlCommand(sql, _connection);
        await command.ExecuteNonQueryAsync();
    }

    // ---- statements ----

    /// <summary>Runs each statement of the batch; stops at the first error, which goes to the client.</summary>
    private async Task<bool> ExecuteAsync(string sql, Dictionary<string, TdsValue> parameters, byte doneToken)
    {
        foreach (string statement in SqlDialect.Split(sql))
        {
            var probe = SqlDialect.Probe(statement);
            if (probe != null)
            {
                WriteColumns(new[] { ("", typeof(int)) });
                WriteRow(new object[] { probe.Value });
                WriteDone(doneToken, DoneMore | DoneCount, 1);
                continue;
            }
            var rewritten = SqlDialect.Rewrite(statement, _lastRowCount);
            await using var command = new NpgsqlCommand(rewritten.Sql, _connection);
            // Inside a transaction an error undoes only its statement, as on SQL Server.
            bool savepoint = _transaction != 0;
            if (savepoint)
            {
                await ExecuteRawAsync("SAVEPOINT tds_statement");
            }
            try
            {
                foreach (string name in rewritten.Parameters)
                {
                    command.Parameters.Add(parameters.TryGetValue(name, out var value)
                        ? value.ToParameter()
                        : throw new InvalidOperationException($"Must declare the scalar variable \"{name}\"."));
                }
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    long rows = 0;
                    if (reader.FieldCount > 0)
                    {
                        WriteColumns(Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetName(i), reader.GetFieldType(i))).ToArray());
                        var values = new object[reader.FieldCount];
                        while (await reader.ReadAsync())
                        {
                            reader.GetValues(values);
                            WriteRow(values);
                            rows++;
                        }
                    }
                    else
                    {
                        rows = reader.RecordsAffected;
                    }
                    _lastRowCount = rows;
                    WriteDone(doneToken, DoneMore | DoneCount, rows);
                }
                if (savepoint)
                {
                    await ExecuteRawAsync("RELEASE SAVEPOINT tds_statement");
                }
            }
            catch (Exception e) when (e is NpgsqlException or InvalidOperationException)
            {
                if (savepoint)
                {
                    await ExecuteRawAsync("ROLLBACK TO SAVEPOINT tds_statement");
                }
                var postgres = e as PostgresException;
                string message = postgres?.MessageText ?? e.Message;
                Console.WriteLine($"Error {postgres?.SqlState}: {message} in: {rewritten.Sql}");
                WriteError(ErrorNumber(postgres?.SqlState), 16, message);
                // The rest of the batch is dropped after this error. SQL Server carries on with
                // the next statement after most statement-level errors.
                return false;
            }
        }
        return true;
    }

    private static int ErrorNumber(string sqlState)
    {
        // Any other PostgreSQL state, and any error that carries no state, is reported as 50000
        // rather than the specific number SQL Server would raise.
        return sqlState switch
        {
            "42P01" => 208,   // invalid object name
            "42703" => 207,   // invalid column name
            "23505" => 2627,  // unique key violation
            "23503" => 547,   // foreign key conflict
            "23502" => 515,   // null into a not null column
            "42P07" => 2714,  // object exists
            _ => 50000
        };
    }

    // ---- tokens ----

    private void WriteColumns((string name, Type type)[] columns)
    {
        // Every column is declared nullable with user type 0, and each type that WriteTypeInfo
        // does not list goes out as nvarchar(max) with the fixed collation. SQL Server instead
        // describes each column's real type, length and nullability.
        _out.WriteByte(0x81);
        WriteUInt16((ushort)columns.Length);
        foreach (var (name, type) in columns)
        {
            WriteUInt32(0);
            WriteUInt16(0x0001); // nullable
            WriteTypeInfo(type);
            _out.WriteByte((byte)name.Length);
            _out.Write(Ucs2(name));
        }
        _columnTypes = columns.Select(x => x.type).ToArray();
    }

    private Type[] _columnTypes = Array.Empty<Type>();

    private void WriteTypeInfo(Type type)
    {
        if (type == typeof(int)) { _out.WriteByte(0x26); _out.WriteByte(4); }
        else if (type == typeof(long)) { _out.WriteByte(0x26); _out.WriteByte(8); }
        else if (type == typeof(short)) { _out.WriteByte(0x26); _out.WriteByte(2); }
        else if (type == typeof(bool)) { _out.WriteByte(0x68); _out.WriteByte(1); }
        else if (type == typeof(double)) { _out.WriteByte(0x6D); _out.WriteByte(8); }
        else if (type == typeof(float)) { _out.WriteByte(0x6D); _out.WriteByte(4); }
        else if (type == typeof(DateTime)) { _out.WriteByte(0x2A); _out.WriteByte(7); }
        else if (type == typeof(Guid)) { _out.WriteByte(0x24); _out.WriteByte(16); }
        else if (type == typeof(byte[])) { _out.WriteByte(0xA5); WriteUInt16(0xFFFF); }
        else { _out.WriteByte(0xE7); WriteUInt16(0xFFFF); _out.Write(Collation); }
    }

    private void WriteRow(object[] values)
    {
        _out.WriteByte(0xD1);
        for (int i = 0; i < values.Length; i++)
        {
            object value = values[i];
            Type type = _columnTypes[i];
            if (value == null || value is DBNull)
            {
                if (!IsFixed(type))
                {
                    WriteUInt64(ulong.MaxValue);
                }
                else
                {
                    _out.WriteByte(0);
                }
                continue;
            }
            switch (value)
            {
                case int v: _out.WriteByte(4); WriteUInt32((uint)v); break;
                case long v: _out.WriteByte(8); WriteUInt64((ulong)v); break;
                case short v: _out.WriteByte(2); WriteUInt16((ushort)v); break;
                case bool v: _out.WriteByte(1); _out.WriteByte(v ? (byte)1 : (byte)0); break;
                case double v: _out.WriteByte(8); WriteUInt64((ulong)BitConverter.DoubleToInt64Bits(v)); break;
                case float v: _out.WriteByte(4); WriteUInt32(BitConverter.SingleToUInt32Bits(v)); break;
                case Guid v: _out.WriteByte(16); _out.Write(v.ToByteArray()); break;
                case DateTime v:
                    _out.WriteByte(8);
                    long time = v.TimeOfDay.Ticks;
                    for (int b = 0; b < 5; b++) { _out.WriteByte((byte)(time >> (8 * b))); }
                    int days = (int)(v.Date.Ticks / TimeSpan.TicksPerDay);
                    for (int b = 0; b < 3; b++) { _out.WriteByte((byte)(days >> (8 * b))); }
                    break;
                case byte[] v: WritePlp(v); break;
                default: WritePlp(Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))); break;
            }
        }
    }

    private static bool IsFixed(Type type)
    {
        return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(bool) ||
               type == typeof(double) || type == typeof(float) || type == typeof(DateTime) || type == typeof(Guid);
    }

    private void WritePlp(byte[] data)
    {
        WriteUInt64((ulong)data.Length);
        if (data.Length > 0)
        {
            WriteUInt32((uint)data.Length);
            _out.Write(data);
        }
        WriteUInt32(0);
    }

    private void WriteDone(byte token, ushort status, long rows)
    {
        _out.WriteByte(token);
        WriteUInt16(status);
        WriteUInt16(0);
        WriteUInt64((ulong)rows);
    }

    private void WriteError(int number, byte severity, string message)
    {
        byte[] text = Ucs2(message.Length > 4000 ? message[..4000] : message);
        byte[] server = Ucs2("pelvitia-sqlserver-stand-in");
        _out.WriteByte(0xAA);
        WriteUInt16((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        WriteUInt32((uint)number);
        _out.WriteByte(1);
        _out.WriteByte(severity);
        WriteUInt16((ushort)(text.Length / 2));
        _out.Write(text);
        _out.WriteByte((byte)(server.Length / 2));
        _out.Write(server);
        _out.WriteByte(0);
        WriteUInt32(1);
    }

    private void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue, bool characters)
    {
        _out.WriteByte(0xE3);
        WriteUInt16((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
        _out.WriteByte(type);
        _out.WriteByte((byte)(characters ? newValue.Length / 2 : newValue.Length));
        _out.Write(newValue);
        _out.WriteByte((byte)(characters ? oldValue.Length / 2 : oldValue.Length));
        _out.Write(oldValue);
    }

    private static byte[] Ucs2(string value) => Encoding.Unicode.GetBytes(value);

    private void WriteUInt16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); _out.Write(b); }
    private void WriteUInt16BigEndian(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); _out.Write(b); }
    private void WriteUInt32(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); _out.Write(b); }
    private void WriteUInt32BigEndian(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); _out.Write(b); }
    private void WriteUInt64(ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, value); _out.Write(b); }
}

/// <summary>A parameter value of an RPC with the PostgreSQL type it stands for.</summary>
public sealed record TdsValue(object Value, NpgsqlDbType Type)
{
    public NpgsqlParameter ToParameter() => new NpgsqlParameter { Value = Value ?? DBNull.Value, NpgsqlDbType = Type };
}

/// <summary>Reads RPC parameters: names, TYPE_INFO and values.</summary>
public sealed class TdsReader
{
    private readonly byte[] _data;
    private int _at;

    public TdsReader(byte[] data, int at)
    {
        _data = data;
        _at = at;
    }

    public bool End => _at >= _data.Length;
    public byte Peek() => _data[_at];
    public byte Byte() => _data[_at++];
    public int UInt16() { int v = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_at)); _at += 2; return v; }
    public byte[] Bytes(int count) { byte[] v = _data.AsSpan(_at, count).ToArray(); _at += count; return v; }
    public string Ucs2(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    public TdsValue Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                Byte();
                byte[] v = Bytes(Byte());
                return v.Length switch
                {
                    0 => new TdsValue(null, NpgsqlDbType.Integer),
                    1 => new TdsValue((short)v[0], NpgsqlDbType.Smallint),
                    2 => new TdsValue(BitConverter.ToInt16(v), NpgsqlDbType.Smallint),
                    4 => new TdsValue(BitConverter.ToInt32(v), NpgsqlDbType.Integer),
                    _ => new TdsValue(BitConverter.ToInt64(v), NpgsqlDbType.Bigint)
                };
            }
            case 0x68: // BITN
            {
                Byte();
                byte[] v = Bytes(Byte());
                return new TdsValue(v.Length == 0 ? null : v[0] != 0, NpgsqlDbType.Boolean);
            }
            case 0x6D: // FLTN
            {
                Byte();
                byte[] v = Bytes(Byte());
                return new TdsValue(v.Length switch { 0 => null, 4 => (object)(double)BitConverter.ToSingle(v), _ => BitConverter.ToDouble(v) }, NpgsqlDbType.Double);
            }
            case 0x24: // GUID
            {
                Byte();
                byte[] v = Bytes(Byte());
                return new TdsValue(v.Length == 0 ? null : new Guid(v), NpgsqlDbType.Uuid);
            }
            case 0x6F: // DATETIMN
            {
                Byte();
                byte[] v = Bytes(Byte());
                if (v.Length == 0) { return new TdsValue(null, NpgsqlDbType.Timestamp); }
                var epoch = new DateTime(1900, 1, 1);
                return v.Length == 4
                    ? new TdsValue(epoch.AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2)), NpgsqlDbType.Timestamp)
                    : new TdsValue(epoch.AddDays(BitConverter.ToInt32(v)).AddTicks(BitConverter.ToUInt32(v, 4) * TimeSpan.TicksPerSecond / 300), NpgsqlDbType.Timestamp);
            }
            case 0x28: // DATEN
            {
                byte[] v = Bytes(Byte());
                return new TdsValue(v.Length == 0 ? null : new DateTime(Days(v, 0) * TimeSpan.TicksPerDay), NpgsqlDbType.Date);
            }
            case 0x2A: // DATETIME2N
            {
                int scale = Byte();
                byte[] v = Bytes(Byte());
                if (v.Length == 0) { return new TdsValue(null, NpgsqlDbType.Timestamp); }
                int timeLength = v.Length - 3;
                long time = 0;
                for (int b = timeLength - 1; b >= 0; b--) { time = time << 8 | v[b]; }
                for (int s = scale; s < 7; s++) { time *= 10; }
                return new TdsValue(new DateTime(Days(v, timeLength) * TimeSpan.TicksPerDay + time), NpgsqlDbType.Timestamp);
            }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                Byte();
                Byte();
                int scale = Byte();
                byte[] v = Bytes(Byte());
                if (v.Length == 0) { return new TdsValue(null, NpgsqlDbType.Numeric); }
                var magnitude = new System.Numerics.BigInteger(v.AsSpan(1), isUnsigned: true);
                decimal value = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                return new TdsValue(v[0] == 1 ? value : -value, NpgsqlDbType.Numeric);
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
            {
                int max = UInt16();
                Bytes(5);
                byte[] v = max == 0xFFFF ? Plp() : Short();
                Encoding encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                return new TdsValue(v == null ? null : encoding.GetString(v), NpgsqlDbType.Text);
            }
            case 0xA5: case 0xAD: // VARBINARY, BINARY
            {
                int max = UInt16();
                return new TdsValue(max == 0xFFFF ? Plp() : Short(), NpgsqlDbType.Bytea);
            }
            default:
                throw new NotSupportedException($"RPC parameter type 0x{type:X2} is not supported");
        }
    }

    private static long Days(byte[] v, int at) => v[at] | v[at + 1] << 8 | v[at + 2] << 16;

    private byte[] Short()
    {
        int length = UInt16();
        return length == 0xFFFF ? null : Bytes(length);
    }

    private byte[] Plp()
    {
        ulong total = BinaryPrimitives.ReadUInt64LittleEndian(_data.AsSpan(_at));
        _at += 8;
        if (total == ulong.MaxValue)
        {
            return null;
        }
        var result = new MemoryStream();
        while (true)
        {
            int chunk = (int)BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(_at));
            _at += 4;
            if (chunk == 0)
            {
                return result.ToArray();
            }
            result.Write(Bytes(chunk));
        }
    }
}
