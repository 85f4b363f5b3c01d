// Stand-in for the Remote Desktop client, which can't be had here. It does the client's part and
// no more: it loads EvnoRix.dll from beside it, calls its entry with the client's channel
// functions, raises the session events, sends message files to the add-in as channel data and
// prints what the add-in writes back.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using EvnoRix.WtsApi32;

namespace RdpClient
{
    internal static class Program
    {
        private const int MaxChunkLength = 1600;
        private static readonly IntPtr InitHandle = new IntPtr(1);
        private const int OpenHandle = 1;

        // The add-in's event functions, kept as the client keeps them
        private static ChannelInitEventDelegate initEvent;
        private static ChannelOpenEventDelegate openEvent;

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: RdpClient.exe <server-name> [message-file ...]");
                return 2;
            }

            // The add-in's class is internal: the client, too, finds the entry by its name.
            Assembly addin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvnoRix.dll"));
            MethodInfo entry = addin.GetType("EvnoRix.EvnoRix").GetMethod("VirtualChannelEntry");
            var entryPoints = new ChannelEntryPoints
            {
                Size = Marshal.SizeOf(typeof(ChannelEntryPoints)),
                ProtocolVersion = 1,
                VirtualChannelInit = Init,
                VirtualChannelOpen = Open,
                VirtualChannelClose = openHandle => ChannelReturnCodes.Ok,
                VirtualChannelWrite = Write
            };
            bool loaded = (bool)entry.Invoke(null, new object[] { entryPoints });
            Console.WriteLine("VirtualChannelEntry returned " + loaded);
            if (!loaded)
            {
                Environment.Exit(1);
            }

            initEvent(InitHandle, ChannelEvents.Initialized, IntPtr.Zero, 0);
            byte[] serverName = Encoding.Unicode.GetBytes(args[0] + "\0");
            WithNativeCopy(serverName, 0, serverName.Length,
                (data, length) => initEvent(InitHandle, ChannelEvents.Connected, data, length));

            for (int i = 1; i < args.Length; i++)
            {
                Send(args[i]);
            }
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                Send(line.Trim());
            }

            initEvent(InitHandle, ChannelEvents.Disconnected, IntPtr.Zero, 0);
            initEvent(InitHandle, ChannelEvents.Terminated, IntPtr.Zero, 0);
            // The add-in's update thread is a foreground thread; the client ends its process the same way.
            Environment.Exit(0);
            return 0;
        }

        private static ChannelReturnCodes Init(ref IntPtr initHandle, ChannelDef[] channels, int channelCount, int versionRequested, ChannelInitEventDelegate channelInitEventProc)
        {
            initEvent = channelInitEventProc;
            initHandle = InitHandle;
            return ChannelReturnCodes.Ok;
        }

        private static ChannelReturnCodes Open(IntPtr initHandle, ref int openHandle, string channelName, ChannelOpenEventDelegate channelOpenEventProc)
        {
            openEvent = channelOpenEventProc;
            openHandle = OpenHandle;
            return ChannelReturnCodes.Ok;
        }

        private static ChannelReturnCodes Write(int openHandle, byte[] data, uint dataLength, IntPtr userData)
        {
            Console.WriteLine(Encoding.UTF8.GetString(data, 0, (int)dataLength));
            // The client reports a finished write later, from its own thread.
            new Thread(() => openEvent(openHandle, ChannelEvents.WriteComplete, userData, 0, 0, 0)).Start();
            return ChannelReturnCodes.Ok;
        }

        /// <summary>
        /// Sends a file's bytes as one channel message, in chunks flagged First, Middle and Last.
        /// </summary>
        private static void Send(string messageFile)
        {
            byte[] message;
            try
            {
                message = File.ReadAllBytes(messageFile);
            }
            catch (IOException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return;
            }

            int offset = 0;
            do
            {
                int length = Math.Min(MaxChunkLength, message.Length - offset);
                ChannelFlags flags = (offset == 0 ? ChannelFlags.First : ChannelFlags.Middle)
                    | (offset + length == message.Length ? ChannelFlags.Last : ChannelFlags.Middle);
                WithNativeCopy(message, offset, length,
                    (data, dataLength) => openEvent(OpenHandle, ChannelEvents.DataReceived, data, dataLength, (uint)message.Length, flags));
                offset += length;
            }
            while (offset < message.Length);
        }

        /// <summary>
        /// Hands bytes to the add-in in native memory, valid only during the call, as the client does.
        /// </summary>
        private static void WithNativeCopy(byte[] bytes, int offset, int length, Action<IntPtr, int> call)
        {
            IntPtr data = Marshal.AllocHGlobal(Math.Max(1, length));
            try
            {
                Marshal.Copy(bytes, offset, data, length);
                call(data, length);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }
    }
}
