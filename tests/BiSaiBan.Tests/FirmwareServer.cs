using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LanmeDex.SuperbotMini.BiSaiBan.Tests
{
    /// <summary>
    /// Serves a copy of stubs/firmware-server on the port that the shipped config.json names, the way
    /// the README starts the stand-in, so a test may add files to what is served.
    /// </summary>
    public sealed class FirmwareServer : IDisposable
    {
        public const int Port = 8765;
        public readonly string Stub;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "firmware-server-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public FirmwareServer()
        {
            var dir = new DirectoryInfo(Ui.Dir);
            // Climbs from the test output folder to the first ancestor that holds a stubs folder.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            Stub = Path.Combine(dir.FullName, "stubs", "firmware-server");

            Directory.CreateDirectory(Root);
            foreach (var file in Directory.GetFiles(Stub))
                File.Copy(file, Path.Combine(Root, Path.GetFileName(file)));

            process = Process.Start(new ProcessStartInfo("python3", "-m http.server " + Port + " --bind 127.0.0.1") {
                WorkingDirectory = Root, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
            });
            // Both streams are read asynchronously so that the redirected pipes never fill and
            // stall the server.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Tries to connect 100 times, 100 ms apart, which is about ten seconds in all, before
            // throwing.
            for (var i = 0; i < 100; i++) {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("the firmware server stand-in did not start");
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
