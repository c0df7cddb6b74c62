/*
 * Sends each tax*.json file in the program's directory to a networked device over TCP, encrypting
 * every payload with Triple DES. Main allows one running instance, takes the address, port and
 * password from the command line, and calls printTax for each matching file in turn, stopping at
 * the first failure. printTax first sends an authentication message under a key derived from the
 * password, then takes a new Base64 key from the decrypted reply and sends the file under that
 * key. appDir must be set before printTax runs, because both the log and the file paths are built
 * from it.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
namespace printtax
{

    class Program
    {
        /// <summary>
        /// Doubled braces are literal braces under string.Format, so the result is a JSON object
        /// with the password and the two numbers filled in.
        /// </summary>
        public static string strAuthPattern = "{{\"password\":\"{0}\",\"cashier\":{1},\"pin\":\"{2}\"}}";
        /// <summary>
        /// Set once in Main from the executable's location; log.txt is written here and overwritten
        /// by each failure.
        /// </summary>
        public static string appDir;
        public static bool printTax(string fileName, string ip, string port, string password)
        {
            // Reusable request header: byte 8 and the big-endian payload length in bytes 10–11 are
            // overwritten before each send.
            byte[] data = new byte[] { 0xD5, 0x80, 0xD4, 0xB4, 0xD5, 0x84, 0x00, 0x02, 0x02, 0x00, 0x00, 0x00 };
            byte[] secretkeyBytes = Encoding.ASCII.GetBytes(password);
            var sha256 = new SHA256Managed();
            secretkeyBytes = sha256.ComputeHash(secretkeyBytes);
            // The first 24 of the 32 SHA-256 bytes form the initial Triple DES key.
            byte[] key = new byte[24];
            Buffer.BlockCopy(secretkeyBytes, 0, key, 0, 24);
            var tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = key;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            
            TcpClient client = new TcpClient();
            
            try
            {
               // A port that is not a number throws inside this try, so it is logged and false is
               // returned.
               client.Connect(ip, int.Parse(port));
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                File.WriteAllBytes(Path.Combine(appDir, "log.txt"), Encoding.UTF8.GetBytes(ex.Message));
                return false;
            }
            try
            {

                string s = string.Format(strAuthPattern, password, 3, 3);

              
                ICryptoTransform tdes_encryptor = tdes.CreateEncryptor();
                byte[] s_bytes = Encoding.UTF8.GetBytes(s);
                byte[] result = tdes_encryptor.TransformFinalBlock(s_bytes, 0, s_bytes.Length);
                Int16 len = (Int16)result.Length;
                byte[] len_bytes = BitConverter.GetBytes(len);
                // On a little-endian machine len_bytes[0] is the low byte, so a 40-byte payload
                // (0x0028) puts 0x00 in data[10] and 0x28 in data[11].
                data[10] = len_bytes[1];
                data[11] = len_bytes[0];
                NetworkStream stream = client.GetStream();
                stream.Write(data, 0, data.Length);
                stream.Write(result, 0, result.Length);

                byte[] reply_header = new byte[0x0B];
                byte[] server_data = new byte[0x5000];
                stream.ReadExactly(reply_header, 0, reply_header.Length);
                // The reply length is big-endian in header bytes 9 and 10.
                int server_data_len = (reply_header[9] << 8) | reply_header[10];
                stream.ReadExactly(server_data, 0, server_data_len);
                ICryptoTransform tdes_decryptor = tdes.CreateDecryptor();
                byte[] server_data_dec1 = tdes_decryptor.TransformFinalBlock(server_data, 0, server_data_len);
                // Drops the first 8 and last 2 decrypted bytes; the remainder is Base64 text for
                // the new key.
                byte[] server_data_dec = new byte[server_data_dec1.Length - 8 - 2];
                Buffer.BlockCopy(server_data_dec1, 8, server_data_dec, 0, server_data_dec.Length);
                byte[] newkey = Convert.FromBase64String(Encoding.UTF8.GetString(server_data_dec));
                // change server provided  new key
                tdes.Key = newkey;
              
                byte[] json_data = File.ReadAllBytes(Path.Combine(appDir, fileName));
                ICryptoTransform tdes_encryptor2 = tdes.CreateEncryptor();

                byte[] result2 = tdes_encryptor2.TransformFinalBlock(json_data, 0, json_data.Length);
                data[8] = 4;
                Int16 len2 = (Int16)result2.Length;
                byte[] len_bytes2 = BitConverter.GetBytes(len2);
                data[10] = len_bytes2[1];
                data[11] = len_bytes2[0];
                stream.Write(data, 0, data.Length);
                stream.Write(result2, 0, result2.Length);
               
                stream.ReadExactly(reply_header, 0, reply_header.Length);
                client.Close();
                // Directory.GetFiles returns full paths, and Path.Combine returns a rooted second
                // argument unchanged. The file is deleted only after the device's reply header
                // arrives, so a failed send leaves it for the next run.
                File.Delete(Path.Combine(appDir,fileName));
                return true;

            }
            catch (Exception ex)
            {
                client.Close();
                Console.WriteLine(ex.Message);
                File.WriteAllBytes(Path.Combine(appDir, "log.txt"), Encoding.UTF8.GetBytes(ex.Message));
                return false;
            }

        }
        public static string guid = "{8F4F0AC4-B941-44fd-A4CF-74F04E65D48F}";
        static void Main(string[] args)
        {
            // A second instance fails the zero-timeout wait on this named mutex and exits at once.
            Mutex instance = new Mutex(false, guid);
            
            if (!instance.WaitOne(0, false))
                return;

            appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (args.Length<3)
            {
                Console.WriteLine("Command line parameters is incomplete");
                Console.WriteLine(args.Length);
                File.WriteAllBytes(Path.Combine(appDir, "log.txt"), Encoding.UTF8.GetBytes("Command line parameters is incomplete"));
                return;
            }
            string ip = args[0];
            string port = args[1];
            string password = args[2];
            string media = args.Length > 3 ? args[3] : null;
            string[] files = Directory.GetFiles(appDir,"tax*.json");
            for (int i = 0; i < files.Length; i++)
            {
                // The first failure ends the run, leaving later files in place.
                if(printTax(files[i], ip, port, password)==false)
                    return;
                Thread.Sleep(2000);
            }
           
        }
    }
}
