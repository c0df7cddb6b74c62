// Stand-in for the fiscal register, a device that can't be had here. It speaks the protocol as src/Program.cs
// speaks it and prints each receipt on its standard output, its paper.
// Start: dotnet run --project stubs/register -- <port> <password>
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
namespace register
{

    class Program
    {
        // An answer: an 11-byte header (byte 0 the status, 0 done and 1 refused; bytes 9-10 the body's length,
        // high byte first; the rest 0), then the body. It goes out in two TCP segments, as a reply may on a network.
        static void answer(NetworkStream stream, byte status, byte[] body)
        {
            byte[] data = new byte[11 + body.Length];
            data[0] = status;
            data[9] = (byte)(body.Length >> 8);
            data[10] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, data, 11, body.Length);
            stream.Write(data, 0, data.Length / 2);
            Thread.Sleep(200);
            stream.Write(data, data.Length / 2, data.Length - data.Length / 2);
        }
        // A request: a 12-byte header (byte 8 the function, bytes 10-11 the body's length, high byte first), then the body.
        static byte[] readRequest(NetworkStream stream)
        {
            byte[] header = new byte[12];
            stream.ReadExactly(header);
            byte[] body = new byte[(header[10] << 8) | header[11]];
            stream.ReadExactly(body);
            return body;
        }
        static void serve(NetworkStream stream, string password)
        {
            byte[] key = new byte[24];
            Buffer.BlockCopy(SHA256.HashData(Encoding.ASCII.GetBytes(password)), 0, key, 0, 24);
            var tdes = TripleDES.Create();
            tdes.Key = key;
            byte[] login = readRequest(stream);
            string sent = null;
            try
            {
                byte[] text = tdes.DecryptEcb(login, PaddingMode.PKCS7);
                sent = JsonDocument.Parse(text).RootElement.GetProperty("password").GetString();
            }
            catch (Exception)
            {
            }
            if (sent != password)
            {
                answer(stream, 1, new byte[0]);
                return;
            }
            var session = TripleDES.Create(); // made with a fresh random key
            string reply = "{\"key\":\"" + Convert.ToBase64String(session.Key) + "\"}";
            answer(stream, 0, tdes.EncryptEcb(Encoding.UTF8.GetBytes(reply), PaddingMode.PKCS7));

            byte[] receipt = session.DecryptEcb(readRequest(stream), PaddingMode.PKCS7);
            Console.WriteLine(Encoding.UTF8.GetString(receipt));
            answer(stream, 0, new byte[0]);
        }
        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Register listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                try
                {
                    serve(client.GetStream(), args[1]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                client.Close();
            }
        }
    }
}
