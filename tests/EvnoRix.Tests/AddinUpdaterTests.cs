using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EvnoRix.Tests
{
    /// <summary>
    /// Serves one download on 127.0.0.1 and counts the requests for it.
    /// </summary>
    internal sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private int requests;

        public UpdateServer(byte[] download)
        {
            // Port 0 makes the system pick a free port. It is released at once so HttpListener can
            // bind the same number.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            listener.Prefixes.Add(prefix);
            Url = prefix + "EvnoRix.zip";
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once Dispose closes the listener, and that ends this
                        // thread.
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // Every request counts, whatever its path, and each gets the same bytes with
                    // the default status 200.
                    Interlocked.Increment(ref requests);
                    context.Response.OutputStream.Write(download, 0, download.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public int Requests => requests;

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class AddinUpdaterTests : IDisposable
    {
        /// <summary>
        /// Dispose deletes every file in the add-in folder whose name starts with
        /// "EvnoRixUpdateTest", so the .dll variant is removed too.
        /// </summary>
        private const string FileName = "EvnoRixUpdateTest.txt";
        private readonly string addinFolder = StubProcess.GetCurrentAssemblyPath();
        private readonly AddinLogCapture log = new AddinLogCapture();

        private static byte[] Zip(string name, byte[] content)
        {
            using (var stream = new MemoryStream())
            {
                // The archive must be disposed before ToArray, or the zip's central directory is
                // not yet in the stream.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                using (Stream entry = archive.CreateEntry(name).Open())
                {
                    entry.Write(content, 0, content.Length);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A null disableAutoUpdate deletes the value. Both settings are put back as soon as the
        /// update returns.
        /// </summary>
        private void Update(UpdateServer server, string disableAutoUpdate = null)
        {
            using (new Setting("AutoUpdateUrlOverride", server.Url))
            using (new Setting("DisableAutoUpdate", disableAutoUpdate))
            {
                new AddinUpdater().Update();
            }
        }

        public void Dispose()
        {
            foreach (string file in Directory.GetFiles(addinFolder, Path.GetFileNameWithoutExtension(FileName) + "*"))
            {
                File.Delete(file);
            }
            log.Dispose();
        }

        [Fact]
        public void NewFileIsInstalledAndTheSameZipAgainLeavesItAlone()
        {
            using (var server = new UpdateServer(Zip(FileName, Encoding.UTF8.GetBytes("update 1"))))
            {
                Update(server);
                Assert.Equal("update 1", File.ReadAllText(Path.Combine(addinFolder, FileName)));
                Assert.Contains("Updated " + FileName, log.Text);

                Update(server);
                Assert.Contains(FileName + " is already up to date.", log.Text);
                // A second update of the same zip must leave no extra copy of the file beside it.
                Assert.Single(Directory.GetFiles(addinFolder, FileName + "*"));
                // The up-to-date check still downloads: two updates give two requests.
                Assert.Equal(2, server.Requests);
            }
        }

        [Fact]
        public void NewAnyCpuAssemblyIsInstalled()
        {
            string assembly = Path.ChangeExtension(FileName, ".dll");
            // The test assembly itself serves as the AnyCPU assembly to install.
            using (var server = new UpdateServer(Zip(assembly, File.ReadAllBytes(typeof(AddinUpdaterTests).Assembly.Location))))
            {
                Update(server);

                Assert.Contains("Updated " + assembly, log.Text);
                Assert.True(File.Exists(Path.Combine(addinFolder, assembly)));
            }
        }

        [Fact]
        public void DisabledUpdateFetchesNothing()
        {
            using (var server = new UpdateServer(Zip(FileName, Encoding.UTF8.GetBytes("update 1"))))
            {
                Update(server, "1");

                // A disabled update must not fetch at all, not merely skip installing.
                Assert.Equal(0, server.Requests);
                Assert.Contains("Automatic update is disabled", log.Text);
                Assert.False(File.Exists(Path.Combine(addinFolder, FileName)));
            }
        }

        [Fact]
        public void DownloadThatIsNotAZipFailsAndLeavesTheFolderAlone()
        {
            // Listings before and after are sorted and compared, so any file added, removed or
            // renamed fails the test.
            string[] before = Directory.GetFiles(addinFolder).OrderBy(f => f).ToArray();
            using (var server = new UpdateServer(Encoding.ASCII.GetBytes("<html>Not found</html>")))
            {
                Update(server);

                Assert.Equal(1, server.Requests);
                Assert.Contains("Update failed", log.Text);
                Assert.Equal(before, Directory.GetFiles(addinFolder).OrderBy(f => f).ToArray());
            }
        }
    }
}
