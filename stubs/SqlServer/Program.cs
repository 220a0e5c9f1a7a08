// Stand-in for SQL Server, not the real server: SQL Server can't be had here. It listens on
// 127.0.0.1 and speaks as much TDS as Mono's SqlClient uses for the program's queries (prelogin,
// login, SQL batch and sp_executesql RPC with NVARCHAR parameters). It accepts any login and runs
// each statement it receives, with its parameters, unchanged on one SQLite file.
// Usage: SqlServer FILE [PORT]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

var file = args[0];
var port = args.Length > 1 ? int.Parse(args[1]) : 1433;
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
var gate = new object();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, file {file}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    using var db = new SqliteConnection($"Data Source={file}");
    db.Open();
    try
    {
        while (true)
        {
            var (type, message) = Receive(stream);
            if (type == 0x12) Send(stream, PreLogin());
            else if (type == 0x10) Send(stream, LoginAck());
            else if (type == 1 || type == 3)
            {
                byte[] reply;
                lock (gate)
                {
                    try { reply = Execute(db, type, message); }
                    catch (Exception e) { reply = Error(e.Message); }
                }
                Send(stream, reply);
            }
        }
    }
    catch (IOException) { }
}

// One message, put together from its packets up to the one with the end-of-message bit.
(int, byte[]) Receive(Stream stream)
{
    var body = new MemoryStream();
    var head = new byte[8];
    do
    {
        stream.ReadExactly(head);
        var part = new byte[(head[2] << 8 | head[3]) - 8];
        stream.ReadExactly(part);
        body.Write(part);
    } while ((head[1] & 1) == 0);
    return (head[0], body.ToArray());
}

// Replies are packets of type 4 of at most 4096 bytes, the last with the end-of-message bit.
void Send(Stream stream, byte[] data)
{
    for (int offset = 0, id = 1; ; id++)
    {
        int n = Math.Min(4088, data.Length - offset);
        bool last = offset + n == data.Length;
        stream.Write([4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0]);
        stream.Write(data, offset, n);
        offset += n;
        if (last) return;
    }
}

byte[] PreLogin()
{
    // VERSION, ENCRYPTION = not supported, INSTOPT = 0, MARS = off
    byte[] tokens = { 0, 1, 2, 4 };
    byte[][] values = { [16, 0, 0, 0, 0, 0], [2], [0], [0] };
    var data = new List<byte>();
    int offset = tokens.Length * 5 + 1;
    for (int i = 0; i < tokens.Length; i++)
    {
        data.AddRange([tokens[i], 0, (byte)offset, 0, (byte)values[i].Length]);
        offset += values[i].Length;
    }
    data.Add(0xFF);
    foreach (var value in values) data.AddRange(value);
    return data.ToArray();
}

byte[] LoginAck()
{
    var (buffer, w) = Writer();
    var name = Encoding.Unicode.GetBytes("SqlServer stand-in");
    w.Write((byte)0xAD);
    w.Write((ushort)(10 + name.Length));
    w.Write((byte)1);
    w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
    w.Write((byte)(name.Length / 2));
    w.Write(name);
    w.Write(new byte[] { 16, 0, 0, 0 });
    // ENVCHANGE 7: the collation, which SqlClient needs before it sends string parameters
    w.Write((byte)0xE3);
    w.Write((ushort)8);
    w.Write((byte)7);
    w.Write((byte)5);
    w.Write(collation);
    w.Write((byte)0);
    Done(w, 0xFD, 0, 0);
    return buffer.ToArray();
}

byte[] Execute(SqliteConnection db, int type, byte[] m)
{
    int p = BitConverter.ToInt32(m, 0); // ALL_HEADERS
    using var cmd = db.CreateCommand();
    if (type == 1)
        cmd.CommandText = Encoding.Unicode.GetString(m, p, m.Length - p);
    else
    {
        // sp_executesql: proc id or name, option flags, then @stmt, @params and the named values
        int nameLength = BitConverter.ToUInt16(m, p);
        p += (nameLength == 0xFFFF ? 4 : 2 + 2 * nameLength) + 2;
        for (int i = 0; p < m.Length; i++)
        {
            string name = Encoding.Unicode.GetString(m, p + 1, 2 * m[p]);
            p += 2 + 2 * m[p];
            if (m[p] != 0xE7) throw new NotSupportedException($"Parameter type 0x{m[p]:X2} is not supported.");
            string value = ReadNVarChar(m, ref p);
            if (i == 0) cmd.CommandText = value;
            else if (i > 1) cmd.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
        }
    }

    var (buffer, w) = Writer();
    using var reader = cmd.ExecuteReader();
    do
    {
        if (reader.FieldCount == 0) continue;
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var integer = Enumerable.Range(0, reader.FieldCount).Select(c => rows.All(r => r[c] is long || r[c] is DBNull)).ToArray();

        w.Write((byte)0x81); // COLMETADATA: INTN(8) for integer columns, NVARCHAR(4000) for the rest
        w.Write((ushort)reader.FieldCount);
        for (int c = 0; c < reader.FieldCount; c++)
        {
            w.Write(0);
            w.Write((ushort)1);
            if (integer[c]) w.Write(new byte[] { 0x26, 8 });
            else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(collation); }
            BVarChar(w, reader.GetName(c));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < row.Length; c++)
            {
                if (integer[c] && row[c] is DBNull) w.Write((byte)0);
                else if (integer[c]) { w.Write((byte)8); w.Write((long)row[c]); }
                else if (row[c] is DBNull) w.Write((ushort)0xFFFF);
                else
                {
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
        Done(w, 0xFD, 0x11, rows.Count); // DONE_MORE | DONE_COUNT
    } while (reader.NextResult());
    Done(w, (byte)(type == 3 ? 0xFE : 0xFD), 0x10, Math.Max(reader.RecordsAffected, 0));
    return buffer.ToArray();
}

// NVARCHAR value after its type byte: max length, collation, then a length and UTF-16LE text,
// or PLP chunks when the max length is 0xFFFF. Null comes back as null.
string ReadNVarChar(byte[] m, ref int p)
{
    bool plp = BitConverter.ToUInt16(m, p + 1) == 0xFFFF;
    p += 8;
    if (!plp)
    {
        int length = BitConverter.ToUInt16(m, p);
        p += 2;
        if (length == 0xFFFF) return null;
        p += length;
        return Encoding.Unicode.GetString(m, p - length, length);
    }
    ulong total = BitConverter.ToUInt64(m, p);
    p += 8;
    if (total == ulong.MaxValue) return null;
    var text = new StringBuilder();
    for (int chunk; (chunk = BitConverter.ToInt32(m, p)) != 0; p += chunk)
    {
        p += 4;
        text.Append(Encoding.Unicode.GetString(m, p, chunk));
    }
    p += 4;
    return text.ToString();
}

byte[] Error(string message)
{
    var (buffer, w) = Writer();
    var text = Encoding.Unicode.GetBytes(message);
    w.Write((byte)0xAA);
    w.Write((ushort)(14 + text.Length));
    w.Write(50000);
    w.Write((byte)1);
    w.Write((byte)16);
    w.Write((ushort)message.Length);
    w.Write(text);
    w.Write((ushort)0); // server and procedure names, empty
    w.Write(0);
    Done(w, 0xFD, 0x02, 0); // DONE_ERROR
    return buffer.ToArray();
}

(MemoryStream, BinaryWriter) Writer()
{
    var buffer = new MemoryStream();
    return (buffer, new BinaryWriter(buffer));
}

void BVarChar(BinaryWriter w, string text)
{
    w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}

void Done(BinaryWriter w, byte token, ushort status, long count)
{
    w.Write(token);
    w.Write(status);
    w.Write((ushort)0);
    w.Write(count);
}
