// Stands in for Microsoft SQL Server on System.Data.SqlClient's side: a TDS listener on 127.0.0.1 that
// logs in without encryption and runs the batches that drop and create databases through master.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsListener : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex IfDbId = new Regex(@"^if\s+DB_ID\('(.*?)'\)\s+is\s+(not\s+)?null\s+(.*)$", Options);
        private static readonly Regex AlterDatabase = new Regex(@"^ALTER\s+DATABASE\s+\[.*\]\s+SET\s", Options);
        private static readonly Regex DropDatabase = new Regex(@"^drop\s+database\s+\[(.*)\]$", Options);
        private static readonly Regex CreateDatabase = new Regex(@"^create\s+database\s+\[(.*)\]$", Options);

        private readonly TcpListener _listener;

        public TdsListener(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            using (var listener = new TdsListener(int.Parse(args[0])))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", listener.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        var message = ReadMessage(stream, out type);
                        if (type == 0x12)
                        {
                            Reply(stream, PreLoginResponse());
                        }
                        else if (type == 0x10)
                        {
                            // Any login is accepted without checking the user name or password,
                            // unlike SQL Server.
                            Reply(stream, LoginAck().Concat(Done(0)).ToArray());
                        }
                        else if (type == 0x01)
                        {
                            var headersLength = BitConverter.ToInt32(message, 0);
                            Reply(stream, RunBatch(Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength)));
                        }
                    }
                }
                catch (Exception x) when (x is IOException || x is EndOfStreamException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 1) == 0);

            type = header[0];
            return message.ToArray();
        }

        private static void Reply(Stream stream, byte[] payload)
        {
            var length = payload.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            stream.Write(payload);
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION = 2 (not supported), INSTOPT, THREADID, MARS
            var options = new[] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var response = new MemoryStream();
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                response.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }

            response.WriteByte(0xFF);
            foreach (var option in options)
            {
                response.Write(option);
            }

            return response.ToArray();
        }

        private static byte[] LoginAck()
        {
            var name = "SqlServerStandIn";
            var body = new byte[] { 1, 0x74, 0x00, 0x00, 0x04, (byte)name.Length }
                .Concat(Encoding.Unicode.GetBytes(name))
                .Concat(new byte[] { 15, 0, 0x07, 0xD0 }).ToArray();
            return new byte[] { 0xAD }.Concat(BitConverter.GetBytes((ushort)body.Length)).Concat(body).ToArray();
        }

        private static byte[] Done(ushort status)
        {
            return new byte[] { 0xFD }.Concat(BitConverter.GetBytes(status)).Concat(new byte[10]).ToArray();
        }

        private static byte[] Error(string message)
        {
            var body = BitConverter.GetBytes(50000)
                .Concat(new byte[] { 1, 16 })
                .Concat(BitConverter.GetBytes((ushort)message.Length)).Concat(Encoding.Unicode.GetBytes(message))
                .Concat(new byte[] { 0, 0 })
                .Concat(BitConverter.GetBytes(1)).ToArray();
            return new byte[] { 0xAA }.Concat(BitConverter.GetBytes((ushort)body.Length)).Concat(body).ToArray();
        }

        private static byte[] RunBatch(string batch)
        {
            try
            {
                foreach (var statement in batch.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    Run(statement);
                }

                return Done(0);
            }
            catch (Exception x)
            {
                return Error(x.Message).Concat(Done(2)).ToArray();
            }
        }

        private static void Run(string statement)
        {
            Match match;
            if ((match = IfDbId.Match(statement)).Success)
            {
                if (File.Exists(StandInDatabases.PathOf(match.Groups[1].Value.Replace("''", "'"))) == match.Groups[2].Success)
                {
                    Run(match.Groups[3].Value);
                }
            }
            else if ((match = DropDatabase.Match(statement)).Success)
            {
                // Dropping a database that has no file succeeds silently here, whereas SQL Server
                // reports an error for a database that does not exist.
                File.Delete(StandInDatabases.PathOf(match.Groups[1].Value.Replace("]]", "]")));
            }
            else if ((match = CreateDatabase.Match(statement)).Success)
            {
                // File.Create empties an existing file, so creating a database twice wipes it
                // instead of failing as SQL Server would.
                File.Create(StandInDatabases.PathOf(match.Groups[1].Value.Replace("]]", "]"))).Dispose();
            }
            else if (!AlterDatabase.IsMatch(statement))
            {
                throw new NotSupportedException("The SQL Server stand-in does not run: " + statement);
            }
        }
    }
}
