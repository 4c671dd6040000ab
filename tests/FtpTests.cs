/*
 * Runs a real FTP server from Python's pyftpdlib on a free loopback port. Sends one file through
 * Ftp.Upload, List, Download and Delete. After the delete it checks the server's disk directly,
 * then confirms a wrong password is rejected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Ftp против настоящего FTP-сервера pyftpdlib на 127.0.0.1.
public class FtpTests : UiTest
{
    [Fact]
    public void UploadListDownloadDelete_AndWrongPasswordThrows()
    {
        int port = FreePort();
        string root = Path.Combine(tmp, "ftp");
        Directory.CreateDirectory(Path.Combine(root, "base"));
        var p = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + root + " -u deploy -P secret") { UseShellExecute = false });
        try {
            // Tries to connect up to about 100 times, 100 ms apart, until the server accepts;
            // after that the last SocketException is rethrown.
            for (int i = 0; ; i++) {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { if (i > 100) throw; Thread.Sleep(100); }
            }
            // FtpHost carries host and port together.
            var s = new Srv { FtpHost = "127.0.0.1:" + port, FtpUser = "deploy", FtpBase = "base" };
            string local = Path.Combine(tmp, "up.txt"), back = Path.Combine(tmp, "back.txt");
            File.WriteAllText(local, "результат 42");

            Ftp.Upload(s, "secret", local, "base/result.txt");
            Assert.Contains("result.txt", Ftp.List(s, "secret"));
            Ftp.Download(s, "secret", "base/result.txt", back);
            Assert.Equal("результат 42", File.ReadAllText(back));
            Ftp.Delete(s, "secret", "base/result.txt");
            Assert.False(File.Exists(Path.Combine(root, "base", "result.txt")));
            // A wrong password surfaces as WebException from the FTP request.
            Assert.Throws<WebException>(() => Ftp.List(s, "wrong"));
        } finally { p.Kill(); p.WaitForExit(); }
    }
}
