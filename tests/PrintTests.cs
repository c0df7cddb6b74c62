using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
namespace printtax.tests
{

    // printtax and the stand-in register run as processes from this folder, where the build puts both.
    public class PrintTests : IDisposable
    {
        static string appDir = AppContext.BaseDirectory;
        static string logFile = Path.Combine(appDir, "log.txt");
        Process register;

        static Process start(string program, string args)
        {
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(appDir, program) + "\" " + args);
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }
        /// <summary>
        /// Port 0 lets the OS pick an unused port; the listener is stopped so the register can bind
        /// it, or so that nothing listens there.
        /// </summary>
        static int freePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        int startRegister()
        {
            int port = freePort();
            register = start("register.dll", port + " secret");
            // Waiting for this line keeps printtax from starting before the port is open.
            register.StandardOutput.ReadLine(); // it is listening
            return port;
        }
        static string printtax(string args)
        {
            // Deleting first makes the log reflect only this run.
            File.Delete(logFile);
            // ReadToEnd returns when printtax closes its output, so the test waits until printtax
            // exits.
            return start("printtax.dll", args).StandardOutput.ReadToEnd();
        }
        public void Dispose()
        {
            if (register != null)
                register.Kill();
            foreach (string file in Directory.GetFiles(appDir, "tax*.json"))
                File.Delete(file);
        }

        [Fact]
        public void PrintsEveryTaxFileAndDeletesIt()
        {
            int port = startRegister();
            File.WriteAllText(Path.Combine(appDir, "tax1.json"), "{\"total\":1.20}");
            File.WriteAllText(Path.Combine(appDir, "tax2.json"), "{\"total\":0.90}");

            printtax("127.0.0.1 " + port + " secret");

            // The register loops forever, so it must be killed before ReadToEnd on its output can
            // return.
            register.Kill();
            string paper = register.StandardOutput.ReadToEnd();
            Assert.Contains("{\"total\":1.20}", paper);
            Assert.Contains("{\"total\":0.90}", paper);
            Assert.Empty(Directory.GetFiles(appDir, "tax*.json"));
        }

        [Theory]
        [InlineData(true)]  // the register refuses the password
        [InlineData(false)] // nothing listens on the port
        public void FailedPrintKeepsTheFileAndLogsTheError(bool listening)
        {
            int port = listening ? startRegister() : freePort();
            File.WriteAllText(Path.Combine(appDir, "tax1.json"), "{\"total\":1.20}");

            string output = printtax("127.0.0.1 " + port + " wrong");

            Assert.True(File.Exists(Path.Combine(appDir, "tax1.json")));
            Assert.Equal(output.Trim(), File.ReadAllText(logFile));
        }

        [Fact]
        public void RefusesFewerThanThreeArguments()
        {
            string output = printtax("127.0.0.1 9100");

            Assert.StartsWith("Command line parameters is incomplete", output);
            Assert.Equal("Command line parameters is incomplete", File.ReadAllText(logFile));
        }
    }
}
