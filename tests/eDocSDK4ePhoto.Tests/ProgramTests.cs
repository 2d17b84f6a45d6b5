/*
 * Each test gets its own temp storage folder and server process, started in the constructor and
 * removed in Dispose. Run starts the program under test with the given arguments and returns its
 * standard output as lines. The tests compare those lines with the expected result codes, and the
 * upload test also checks the stored file and its .edoc.xml sidecar.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Xunit;

namespace eDocSDK4ePhoto.Tests
{
    // Runs the built program under mono against the stand-in eDoc server (stubs/eDocServer),
    // started for each test on a free loopback port with a temp storage folder and the account u:p.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The name is random per instance, and xUnit builds one instance per test, so tests never
        /// share stored files.
        /// </summary>
        readonly string storage = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string address = "127.0.0.1:" + FreePort();
        readonly Process server;

        public ProgramTests()
        {
            Directory.CreateDirectory(storage);
            // The server keeps uploads under storage/<id>/, so the Upload tests look under
            // storage/u, while their source photo.jpg sits at the top of the same folder.
            server = Mono("eDocServer.exe", address.Split(':')[1], storage, "u:p");
            // Blocks until the server prints its listening line, so no request is sent before the
            // listener has started.
            server.StandardOutput.ReadLine(); // it says when it listens
        }

        public void Dispose()
        {
            // Waiting for exit ensures the server has stopped before the folder it writes into is
            // deleted.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(storage, true);
        }

        static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is read back and released so the
            // server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Starts a built exe of the solution under mono, as the application that uses the program does.
        static Process Mono(string exe, params string[] args)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            // Every argument is wrapped in double quotes so values with spaces, such as "/ePhoto/a
            // b.jpg" or "sea,sun  beach,", reach the program as one argument each.
            return Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { path }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
        }

        static string[] Run(params string[] args)
        {
            using (Process program = Mono("eDocSDK4ePhoto.exe", args))
                return program.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void CheckLogin_passes_the_right_password()
        {
            Assert.Equal(new[] { "pass" }, Run("CheckLogin", address, "u", "p"));
        }

        [Fact]
        public void CheckLogin_fails_a_wrong_password_and_is_bad_without_a_server()
        {
            Assert.Equal(new[] { "fail" }, Run("CheckLogin", address, "u", "wrong"));
            // A freshly chosen free port has no server behind it.
            Assert.Equal(new[] { "bad" }, Run("CheckLogin", "127.0.0.1:" + FreePort(), "u", "p"));
        }

        [Fact]
        public void Upload_stores_the_file_with_its_keywords_as_tags()
        {
            string local = Path.Combine(storage, "photo.jpg");
            File.WriteAllBytes(local, Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray());

            // 4096 of 10000 bytes is 40.96% and 8192 is 81.92%, so the expected lines assume
            // progress is printed after each 4096-byte block and at the end.
            Assert.Equal(new[] { "40.96%", "81.92%", "100.00%", "upload success" },
                Run("Upload", address, "u", "p", local, "/ePhoto/a b.jpg", "sea,sun  beach,"));

            string stored = Path.Combine(storage, "u", "ePhoto", "a b.jpg");
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(stored));
            XmlDocument sidecar = new XmlDocument();
            sidecar.Load(stored + ".edoc.xml");
            // The keyword string yields three tags in order, so the test expects commas and runs
            // of spaces to separate keywords and empty pieces to be dropped.
            Assert.Equal(new[] { "keyword sea custom", "keyword sun custom", "keyword beach custom" },
                sidecar.SelectNodes("/edoc/tag").Cast<XmlNode>().Select(t => t["key"].InnerText + " " + t["value"].InnerText + " " + t["type"].InnerText));
        }

        [Fact]
        public void Upload_reports_a_missing_file_a_wrong_password_and_missing_arguments()
        {
            string local = Path.Combine(storage, "photo.jpg");
            // photo.jpg has not been written yet at this point, so the missing-file code 4 is
            // expected, and only the last output line is checked.
            Assert.Equal("error : 4", Run("Upload", address, "u", "p", local, "/ePhoto/a.jpg", "sea").Last());

            File.WriteAllText(local, "photo");
            Assert.Equal("error : 3 - The remote server returned an error: (401) Unauthorized.",
                Run("Upload", address, "u", "wrong", local, "/ePhoto/a.jpg", "sea").Last());
            Assert.False(File.Exists(Path.Combine(storage, "u", "ePhoto", "a.jpg")));

            // Only the last two arguments are missing, and the single line must carry code 2
            // followed by a message.
            Assert.StartsWith("error : 2 - ", Run("Upload", address, "u", "p").Single());
        }

        [Fact]
        public void Too_few_arguments_or_an_unknown_command_are_errors()
        {
            Assert.Equal(new[] { "error : 1" }, Run("CheckLogin", address, "u"));
            Assert.Equal(new[] { "error : 2" }, Run("Foo", "a", "b", "c"));
        }
    }
}
