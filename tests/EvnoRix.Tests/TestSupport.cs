using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using EvnoRix.WtsApi32;
using Microsoft.Win32;
using Xunit;

// The add-in's state and its settings are per process and per user: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvnoRix.Tests
{
    /// <summary>
    /// Sets one of the add-in's settings for a test and puts back what was there before.
    /// </summary>
    internal sealed class Setting : IDisposable
    {
        /// <summary>
        /// This key under HKEY_CURRENT_USER holds the settings, so a value left behind affects
        /// every later run for the same user.
        /// </summary>
        private const string Key = @"SOFTWARE\Garmetor\EvnoRix";
        private readonly string name;
        private readonly object before;

        public Setting(string name, object value)
        {
            this.name = name;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                // before is null when the value was absent, and Dispose then deletes it again.
                before = key.GetValue(name);
                Put(key, value);
            }
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                Put(key, before);
            }
        }

        private void Put(RegistryKey key, object value)
        {
            if (value == null)
            {
                // Passing false means a value that is already absent throws nothing.
                key.DeleteValue(name, false);
            }
            else
            {
                // SetValue picks the kind from the object: a string is stored as a string value,
                // an int as a DWORD.
                key.SetValue(name, value);
            }
        }
    }

    /// <summary>
    /// Points the add-in's log at a file of the test's own, and back when disposed.
    /// </summary>
    internal sealed class AddinLogCapture : IDisposable
    {
        /// <summary>
        /// Captured once, when the type is first used. Every Dispose restores this log, not the one
        /// in place when that capture began, so overlapping captures do not stack.
        /// </summary>
        private static readonly LogFile AddinLogBefore = EvnoRix.AddinLog;
        private readonly string path = Path.GetTempFileName();

        public AddinLogCapture()
        {
            EvnoRix.AddinLog = new LogFile(path);
        }

        public string Text
        {
            get
            {
                // Read, write and delete sharing lets the file be read while it may still be open
                // for writing.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void Dispose()
        {
            EvnoRix.AddinLog = AddinLogBefore;
            File.Delete(path);
        }
    }

    /// <summary>
    /// Plays the client's side of the channel for a test, with the add-in logging to a file of its own.
    /// </summary>
    internal sealed class ChannelHost : IDisposable
    {
        private readonly AddinLogCapture log = new AddinLogCapture();
        /// <summary>
        /// Writes arrive on other threads. NextWrite blocks on this until one comes or the wait
        /// ends.
        /// </summary>
        private readonly BlockingCollection<string> written = new BlockingCollection<string>();
        private ChannelInitEventDelegate initEvent;
        private ChannelOpenEventDelegate openEvent;

        public ChannelReturnCodes InitAnswer { get; set; } = ChannelReturnCodes.Ok;

        public string Registered { get; private set; }

        public string Log => log.Text;

        public bool Load()
        {
            // Size, ProtocolVersion and VirtualChannelClose are left at their defaults here.
            var entryPoints = new ChannelEntryPoints
            {
                VirtualChannelInit = (ref IntPtr initHandle, ChannelDef[] channels, int count, int version, ChannelInitEventDelegate proc) =>
                {
                    initEvent = proc;
                    Registered = channels[0].name;
                    // Handle 1 is what Raise passes back to the init event.
                    initHandle = new IntPtr(1);
                    return InitAnswer;
                },
                VirtualChannelOpen = (IntPtr initHandle, ref int openHandle, string name, ChannelOpenEventDelegate proc) =>
                {
                    openEvent = proc;
                    openHandle = 1;
                    return ChannelReturnCodes.Ok;
                },
                VirtualChannelWrite = (openHandle, data, length, userData) =>
                {
                    written.Add(Encoding.UTF8.GetString(data, 0, (int)length));
                    // WriteComplete comes from its own thread, after Write has returned.
                    new Thread(() => openEvent(openHandle, ChannelEvents.WriteComplete, userData, 0, 0, 0)).Start();
                    return ChannelReturnCodes.Ok;
                }
            };
            return EvnoRix.VirtualChannelEntry(ref entryPoints);
        }

        public void Raise(ChannelEvents channelEvent, string serverName = null)
        {
            // The server name goes as UTF-16 with a closing NUL. Without one, no data is sent.
            byte[] data = serverName == null ? new byte[0] : Encoding.Unicode.GetBytes(serverName + "\0");
            InNativeMemory(data, 0, data.Length, (pointer, length) => initEvent(new IntPtr(1), channelEvent, pointer, length));
        }

        /// <summary>
        /// Sends one message in chunks of at most chunkLength bytes, flagged as the client flags them.
        /// </summary>
        public void Send(string message, int chunkLength = int.MaxValue)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            // An empty message sends nothing. The default length sends one chunk flagged First and
            // Last, and chunks between those get no flag.
            for (int offset = 0; offset < bytes.Length; offset += chunkLength)
            {
                int length = Math.Min(chunkLength, bytes.Length - offset);
                ChannelFlags flags = (offset == 0 ? ChannelFlags.First : 0) | (offset + length == bytes.Length ? ChannelFlags.Last : 0);
                InNativeMemory(bytes, offset, length, (pointer, count) => openEvent(1, ChannelEvents.DataReceived, pointer, count, (uint)bytes.Length, flags));
            }
        }

        /// <summary>
        /// The next message the add-in wrote, parsed; null when none comes in time.
        /// </summary>
        public SoapRequest NextWrite(int milliseconds = 15000)
        {
            return written.TryTake(out string text, milliseconds) ? new SoapRequest(text) : null;
        }

        public void WaitFor(Func<bool> condition)
        {
            for (int waited = 0; !condition() && waited < 15000; waited += 50)
            {
                Thread.Sleep(50);
            }
            // The condition is checked once more, so one met at the last poll still passes. On
            // failure the log is shown.
            Assert.True(condition(), "Not seen in time. Log:\n" + Log);
        }

        public void Dispose()
        {
            // Terminated is raised only if Load got as far as init.
            if (initEvent != null)
            {
                Raise(ChannelEvents.Terminated);
            }
            log.Dispose();
        }

        private static void InNativeMemory(byte[] bytes, int offset, int length, Action<IntPtr, int> call)
        {
            // At least one byte is allocated so Copy and Free always have a block, but a zero
            // length is handed on as IntPtr.Zero.
            IntPtr pointer = Marshal.AllocHGlobal(Math.Max(1, length));
            try
            {
                Marshal.Copy(bytes, offset, pointer, length);
                call(length == 0 ? IntPtr.Zero : pointer, length);
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
        }
    }
}
