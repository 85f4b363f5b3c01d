using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using EvnoRix.WtsApi32;
using Xunit;

namespace EvnoRix.Tests
{
    /// <summary>
    /// Keeps the update thread, which the first load starts, away from any update server.
    /// </summary>
    public sealed class NoUpdateFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so updates are already disabled when the
        /// first load starts the update thread.
        /// </summary>
        private readonly Setting disableAutoUpdate = new Setting("DisableAutoUpdate", "1");

        public NoUpdateFixture()
        {
            using (var host = new ChannelHost())
            {
                host.Load();
                // Waiting for the first check keeps the update thread from running into the tests.
                host.WaitFor(() => host.Log.Contains("Next update check"));
            }
        }

        public void Dispose()
        {
            disableAutoUpdate.Dispose();
        }
    }

    public class ChannelTests : IClassFixture<NoUpdateFixture>
    {
        /// <summary>
        /// 'é' is two UTF-8 bytes, so Content-Length differs from the character count.
        /// </summary>
        private const string Envelope = "<soap:Envelope><soap:Body>échantillon</soap:Body></soap:Envelope>";

        private static string Call(string packetId, string content, string extraHeader = "")
        {
            return "POST /EvnoRix HTTP/1.1\r\nX-NxPacketID: " + packetId + "\r\n" + extraHeader
                + "Content-Length: " + System.Text.Encoding.UTF8.GetByteCount(content) + "\r\n\r\n" + content;
        }

        private static void AssertReply(SoapRequest reply, string packetId, string content)
        {
            Assert.NotNull(reply);
            Assert.True(reply.Valid, reply.Request);
            Assert.Equal(packetId, reply.GetHeader("X-NxPacketID"));
            // Trailing newlines after the content are not compared.
            Assert.Equal(content, reply.Content.TrimEnd('\n'));
        }

        private static void AssertFault(SoapRequest fault, string packetId, string message)
        {
            Assert.NotNull(fault);
            Assert.StartsWith("HTTP/1.1 500 ", fault.Request);
            Assert.True(fault.Valid);
            Assert.Equal(packetId, fault.GetHeader("X-NxPacketID"));
            Assert.Contains(message, fault.Content);

            // The code is the exception's HResult as it is, and the thrower is inside the detail element.
            var xml = new XmlDocument();
            xml.LoadXml(fault.Content);
            Assert.Equal("-2146233088", xml.SelectSingleNode("//faultcode").InnerText);
            Assert.Contains("(", xml.SelectSingleNode("//detail")?.InnerText);
        }

        [Fact]
        public void LoadRegistersTheChannelAndFailsWhenInitAnswersAnError()
        {
            using (var host = new ChannelHost())
            {
                Assert.True(host.Load());
                // "NXTS" is the name in the first channel definition handed to init.
                Assert.Equal("NXTS", host.Registered);
            }
            using (var host = new ChannelHost { InitAnswer = ChannelReturnCodes.NotInitialized })
            {
                Assert.False(host.Load());
                Assert.Contains("init failed with return code: NotInitialized", host.Log);
            }
        }

        [Fact]
        public void SessionEventsAreLogged()
        {
            using (var host = new ChannelHost())
            {
                host.Load();
                // A Disconnected with no Connected before it must log a failed connection, ahead
                // of the later Connected line.
                host.Raise(ChannelEvents.Disconnected);
                host.Raise(ChannelEvents.Connected, "rdp.example");
                host.Raise(ChannelEvents.Disconnected);

                string log = host.Log;
                Assert.Contains("Server connection failed.", log);
                Assert.True(log.IndexOf("Server connection failed.") < log.IndexOf("Connected to rdp.example"));
                Assert.Contains("Disconnected from rdp.example", log);
            }
        }

        [Fact]
        public void CallsInOneChunkAndInThreeChunksAreEchoedThroughOneReusedHelper()
        {
            using (var host = new ChannelHost())
            {
                host.Load();
                host.Raise(ChannelEvents.Connected, "rdp.example");

                host.Send(Call("1", Envelope));
                AssertReply(host.NextWrite(), "1", Envelope);

                // idleStubs is read by reflection, so renaming or retyping it fails here only at
                // run time.
                var idleStubs = (ICollection)typeof(EvnoRix).GetField("idleStubs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // The helper rejoins the idle ones after the reply is written, so this is waited
                // for, not asserted at once.
                host.WaitFor(() => idleStubs.Count == 1);
                string content = string.Concat(Enumerable.Repeat(Envelope + "\r\n", 40));
                string message = Call("2", content);
                // The first chunk ends inside an 'é', whose second byte starts the next chunk.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(message);
                // The chunk length is the position just past the first 0xC3 found from a third of
                // the way in. Slightly over a third, it gives three chunks: 3000 bytes with length
                // 1010 make 1010, 1010 and 980.
                host.Send(message, Array.IndexOf(bytes, (byte)0xC3, bytes.Length / 3) + 1);
                // The helper rejoins lines with "\n", so "\r\n" in the content comes back as "\n".
                AssertReply(host.NextWrite(), "2", content.Replace("\r\n", "\n").TrimEnd('\n'));
                // Terminated must not come before the helper is back among the idle ones.
                host.WaitFor(() => idleStubs.Count == 1);

                // A single "has started" shows both calls went to one helper process.
                Assert.Single(Regex.Matches(host.Log, "has started"));
            }
        }

        [Fact]
        public void AbortedCallEndsItsHelperAndGetsNoReply()
        {
            using (var host = new ChannelHost())
            {
                host.Load();
                host.Raise(ChannelEvents.Connected, "rdp.example");

                // The one-second delay keeps the helper busy, so the abort, with the same packet
                // ID, reaches a running call.
                host.Send(Call("3", Envelope, "X-Delay-Ms: 1000\r\n"));
                host.WaitFor(() => host.Log.Contains("Stub PID"));
                host.Send(Call("3", "AbortSoapCall"));
                host.WaitFor(() => Regex.IsMatch(host.Log, @"Stub PID \d+ terminated"));

                int pid = int.Parse(Regex.Match(host.Log, @"Stub PID (\d+) terminated").Groups[1].Value);
                host.WaitFor(() => !Process.GetProcesses().Any(process => process.Id == pid));
                // Two seconds without a write shows the aborted call got no reply.
                Assert.Null(host.NextWrite(2000));
            }
        }

        [Fact]
        public void IncompleteMessageGetsAFaultWithAnEmptyPacketId()
        {
            using (var host = new ChannelHost())
            {
                host.Load();
                host.Raise(ChannelEvents.Connected, "rdp.example");

                // Sixty characters stop before the '\n' of the Content-Length line, so the headers
                // never end.
                host.Send(Call("4", Envelope).Substring(0, 60));

                AssertFault(host.NextWrite(), "", "no virtual channel request was detected");
            }
        }

        [Fact]
        public void CallWithoutTheHelperGetsAFaultWithItsPacketId()
        {
            string helper = Path.Combine(StubProcess.GetCurrentAssemblyPath(), "EvnoRixStub.exe");
            using (var host = new ChannelHost())
            {
                host.Load();
                host.Raise(ChannelEvents.Connected, "rdp.example");
                // Terminated first leaves no helper to reuse, so the call must start one from the
                // moved file.
                host.Raise(ChannelEvents.Terminated);
                File.Move(helper, helper + ".away");
                try
                {
                    host.Send(Call("5", Envelope));

                    AssertFault(host.NextWrite(), "5", "EvnoRixStub.exe does not exist");
                }
                finally
                {
                    // Put back in finally so later tests still find the helper.
                    File.Move(helper + ".away", helper);
                }
            }
        }
    }
}
