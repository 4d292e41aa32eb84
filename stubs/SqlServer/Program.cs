// Stand-in for Microsoft SQL Server, which these machines lack (see README). A TDS 7.4 listener on a
// loopback port that speaks just enough of the protocol for System.Data.SqlClient: pre-login without
// encryption, a login whose database becomes PostgreSQL's search_path, SQL batches and RPCs. Every
// statement is handed on to PostgreSQL; each result column goes back as NVARCHAR(MAX).
// Usage: SqlServer <port> <Npgsql connection string>
using Npgsql;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
  TcpClient client = listener.AcceptTcpClient();
  Task.Run(() => Serve(client, args[1]));
}

static void Serve(TcpClient client, string pgConnectString)
{
  using NpgsqlConnection pg = new NpgsqlConnection(pgConnectString);
  using NetworkStream s = client.GetStream();
  pg.Open();
  try
  {
    while (true)
    {
      byte[] msg = ReadMessage(s, out byte type);
      MemoryStream reply = new MemoryStream();
      BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
      if (type == 0x12)
        // pre-login: VERSION, then ENCRYPTION = not supported
        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
      else if (type == 0x10)
      {
        // Only the database name is taken from the login; user name and password go unchecked, so
        // any login succeeds, unlike SQL Server.
        string database = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), 2 * BitConverter.ToUInt16(msg, 70));
        using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT set_config('search_path', @db, false)", pg))
        {
          cmd.Parameters.AddWithValue("db", database);
          cmd.ExecuteNonQuery();
        }
        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
        string program = "SqlServer stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + 2 * program.Length));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)program.Length });
        w.Write(Encoding.Unicode.GetBytes(program));
        w.Write(new byte[] { 1, 0, 0, 0 });
        WriteDone(w, 0xFD, 0, 0);
      }
      else if (type == 0x01)
        Execute(pg, w, Translate(Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0))), new List<NpgsqlParameter>(), false);
      else if (type == 0x03)
        ExecuteRpc(pg, w, new BinaryReader(new MemoryStream(msg), Encoding.Unicode));
      Send(s, reply.ToArray());
    }
  }
  catch (EndOfStreamException)
  {
  }
  catch (IOException)
  {
  }
}

static string Translate(string sql)
{
  // SQL Server runs db..table names and EXEC as written; here they become db.table and a CALL so
  // that PostgreSQL accepts them.
  sql = Regex.Replace(sql, @"(\w+)\.\.", "$1.");
  return Regex.Replace(sql, @"^\s*EXEC(UTE)?\s+([\w.]+)(.*)$", "CALL $2($3)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
}

static void ExecuteRpc(NpgsqlConnection pg, BinaryWriter w, BinaryReader r)
{
  r.ReadBytes(r.ReadInt32() - 4);
  ushort nameLength = r.ReadUInt16();
  string sql = nameLength == 0xFFFF ? null : "CALL " + new string(r.ReadChars(nameLength)) + "()";
  if (sql == null && r.ReadUInt16() != 10)
    throw new NotSupportedException("only sp_executesql is served by id");
  r.ReadUInt16();
  List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
  for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
  {
    string name = new string(r.ReadChars(r.ReadByte()));
    r.ReadByte();
    object value = ReadValue(r);
    if (i == 0)
      sql = Translate((string)value);
    else if (i > 1)
      parameters.Add(new NpgsqlParameter(name, value));
  }
  Execute(pg, w, sql, parameters, true);
}

static object ReadValue(BinaryReader r)
{
  byte type = r.ReadByte();
  if (type == 0x6F)
  {
    r.ReadByte();
    if (r.ReadByte() == 0)
      return DBNull.Value;
    int days = r.ReadInt32();
    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
  }
  if (type == 0x63)
  {
    r.ReadInt32();
    r.ReadBytes(5);
    return Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32()));
  }
  // A parameter of any type other than the three handled above throws, which ends this connection;
  // SQL Server takes every TDS type.
  if (type != 0xE7)
    throw new NotSupportedException("parameter type " + type);
  ushort maxLength = r.ReadUInt16();
  r.ReadBytes(5);
  if (maxLength != 0xFFFF)
  {
    ushort length = r.ReadUInt16();
    return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
  }
  if (r.ReadUInt64() == ulong.MaxValue)
    return DBNull.Value;
  MemoryStream value = new MemoryStream();
  for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
    value.Write(r.ReadBytes(chunk));
  return Encoding.Unicode.GetString(value.ToArray());
}

static void Execute(NpgsqlConnection pg, BinaryWriter w, string sql, List<NpgsqlParameter> parameters, bool rpc)
{
  try
  {
    using NpgsqlCommand cmd = new NpgsqlCommand(sql, pg);
    cmd.Parameters.AddRange(parameters.ToArray());
    using NpgsqlDataReader reader = cmd.ExecuteReader();
    do
    {
      if (reader.FieldCount == 0)
        continue;
      w.Write((byte)0x81);
      w.Write((ushort)reader.FieldCount);
      for (int i = 0; i < reader.FieldCount; i++)
      {
        w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
        w.Write((byte)reader.GetName(i).Length);
        w.Write(reader.GetName(i).ToCharArray());
      }
      ulong rows = 0;
      for (; reader.Read(); rows++)
      {
        w.Write((byte)0xD1);
        for (int i = 0; i < reader.FieldCount; i++)
        {
          if (reader.IsDBNull(i))
          {
            w.Write(ulong.MaxValue);
            continue;
          }
          byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
          w.Write((ulong)value.Length);
          if (value.Length > 0)
          {
            w.Write(value.Length);
            w.Write(value);
          }
          w.Write(0);
        }
      }
      WriteDone(w, rpc ? (byte)0xFF : (byte)0xFD, 0x11, rows, 0xC1);
    }
    while (reader.NextResult());
    WriteDone(w, rpc ? (byte)0xFE : (byte)0xFD, 0x10, (ulong)Math.Max(reader.RecordsAffected, 0));
  }
  catch (NpgsqlException e)
  {
    // Every PostgreSQL error goes back with one fixed error number and severity, not the number
    // SQL Server would give for the fault.
    string message = e is PostgresException pe ? pe.MessageText : e.Message;
    w.Write((byte)0xAA);
    w.Write((ushort)(14 + 2 * message.Length));
    w.Write(50000);
    w.Write(new byte[] { 1, 16 });
    w.Write((ushort)message.Length);
    w.Write(message.ToCharArray());
    w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
    WriteDone(w, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
  }
}

static void WriteDone(BinaryWriter w, byte token, ushort status, ulong rows, ushort command = 0)
{
  w.Write(token);
  w.Write(status);
  w.Write(command);
  w.Write(rows);
}

static byte[] ReadMessage(Stream s, out byte type)
{
  MemoryStream message = new MemoryStream();
  byte[] header = new byte[8];
  do
  {
    s.ReadExactly(header);
    byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
    s.ReadExactly(body);
    message.Write(body);
    type = header[0];
  }
  while ((header[1] & 1) == 0);
  return message.ToArray();
}

static void Send(Stream s, byte[] data)
{
  int offset = 0;
  do
  {
    int n = Math.Min(4088, data.Length - offset);
    byte[] packet = new byte[n + 8];
    packet[0] = 4;
    packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
    packet[2] = (byte)((n + 8) >> 8);
    packet[3] = (byte)(n + 8);
    packet[6] = 1;
    Array.Copy(data, offset, packet, 8, n);
    s.Write(packet);
    offset += n;
  }
  while (offset < data.Length);
}
