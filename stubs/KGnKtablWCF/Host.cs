// Stand-in for the application server, which can't be had here: serves the contract
// IKGnKtablWCF at net.tcp://127.0.0.1:PORT/KGnKtablWCF, speaking .NET Message Framing itself
// (no WCF service host is served for this machine) and leaving the SOAP messages to
// System.ServiceModel. Usage: KGnKtablWCF PORT [IDLE_SECONDS]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KGnKtablBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KGnKtablWCF
{
    public static class Host
    {
        const string Namespace = "http://kactus";

        public static void Main(string[] args)
        {
            int port = Start(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 600);
            Console.WriteLine("listening on net.tcp://127.0.0.1:" + port + "/KGnKtablWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0: a free port, which is returned). A session that sends
        /// nothing for idleSeconds is closed.
        /// </summary>
        public static int Start(int port, int idleSeconds)
        {
            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            using (SqliteCommand create = db.CreateCommand())
            {
                create.CommandText = "CREATE TABLE salidas(usuario, programa, fecha); CREATE TABLE programas(codigo, ruta)";
                create.ExecuteNonQuery();
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.ReceiveTimeout = idleSeconds * 1000;
                    new Thread(() => Serve(client, db)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Serve(TcpClient client, SqliteConnection db)
        {
            Service service = new Service(db);
            MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    // Preamble: version, mode, via and known encoding records, up to its end.
                    for (int record = stream.ReadByte(); record != 0x0C; record = stream.ReadByte())
                    {
                        // This stub skips the version, mode and encoding values without checking
                        // them. For any other record it closes the connection without a reply,
                        // whereas .NET Message Framing answers an unsupported record with a fault
                        // record.
                        if (record == 0x00 || record == 0x01 || record == 0x03)
                            Read(stream, record == 0x00 ? 2 : 1);
                        else if (record == 0x02)
                            Read(stream, ReadSize(stream));
                        else
                            return;
                    }
                    stream.WriteByte(0x0B);
                    // Each sized envelope is one request; anything else ends the session.
                    while (stream.ReadByte() == 0x06)
                    {
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(Read(stream, ReadSize(stream))), buffers);
                        Message reply;
                        lock (db)
                            reply = Dispatch(service, request);
                        ArraySegment<byte> bytes = encoder.WriteMessage(reply, int.MaxValue, buffers);
                        stream.WriteByte(0x06);
                        WriteSize(stream, bytes.Count);
                        stream.Write(bytes.Array, bytes.Offset, bytes.Count);
                    }
                    stream.WriteByte(0x07);
                }
                catch (Exception)
                {
                    // The idle timeout ran out, or the client went away or sent what this stand-in
                    // can't read: the session is closed.
                }
            }
        }

        static Message Dispatch(Service service, Message request)
        {
            // An action that no operation declares makes First throw, and Serve catches that by
            // closing the session. A WCF service host would answer with an ActionNotSupported
            // fault instead.
            MethodInfo method = typeof(IKGnKtablWCF).GetMethods().First(m => Operation(m).Action == request.Headers.Action);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            using (XmlDictionaryReader body = request.GetReaderAtBodyContents())
            {
                body.ReadStartElement(method.Name, Namespace);
                foreach (ParameterInfo parameter in parameters.Where(p => !p.IsOut))
                    args[parameter.Position] = Serializer(parameter.ParameterType, parameter.Name).ReadObject(body);
            }
            Message reply;
            try
            {
                object result = method.Invoke(service, args);
                reply = Message.CreateMessage(request.Version, Operation(method).ReplyAction, new Response(method, result, args));
            }
            catch (TargetInvocationException e)
            {
                reply = Message.CreateMessage(request.Version, FaultCode.CreateSenderFaultCode(null), e.InnerException.Message, (string)null);
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static OperationContractAttribute Operation(MethodInfo method)
        {
            return method.GetCustomAttribute<OperationContractAttribute>();
        }

        static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Namespace, new[] { typeof(object[]) });
        }

        /// <summary>The body of a reply: the result, then each ref and out parameter in order.</summary>
        class Response : BodyWriter
        {
            readonly MethodInfo method;
            readonly object result;
            readonly object[] args;

            public Response(MethodInfo method, object result, object[] args) : base(true)
            {
                this.method = method;
                this.result = result;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(method.Name + "Response", Namespace);
                if (method.ReturnType != typeof(void))
                    Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                foreach (ParameterInfo parameter in method.GetParameters().Where(p => p.ParameterType.IsByRef))
                    Serializer(parameter.ParameterType, parameter.Name).WriteObject(writer, args[parameter.Position]);
                writer.WriteEndElement();
            }
        }

        static byte[] Read(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(bytes, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return bytes;
        }

        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                if (b < 0x80)
                    return size;
            }
        }

        static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7)
                stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }
    }
}
