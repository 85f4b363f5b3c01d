// Stand-in for the helper EvnoRixStub.exe, which can't be had here. It plays the helper's side of
// the add-in's pipe: it reads one request at a time from stdin, framed by its Content-Length, and
// answers on stdout with the request's content echoed back, then the line "idle".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace EvnoRixStub
{
    internal static class Program
    {
        private static void Main()
        {
            Stream input = Console.OpenStandardInput();
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n" };

            while (true)
            {
                // Blank lines before the start line are skipped; the start line itself is not used.
                string line;
                do
                {
                    line = ReadLine(input);
                    if (line == null)
                    {
                        return;
                    }
                }
                while (line.Trim().Length == 0);

                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (!string.IsNullOrEmpty(line = ReadLine(input)))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }

                // The add-in writes no newline after the content, so exactly Content-Length bytes are read.
                headers.TryGetValue("Content-Length", out string lengthText);
                int.TryParse(lengthText, out int length);
                byte[] content = new byte[Math.Max(0, length)];
                for (int read = 0, count; read < content.Length; read += count)
                {
                    count = input.Read(content, read, content.Length - read);
                    if (count <= 0)
                    {
                        return;
                    }
                }

                if (headers.TryGetValue("X-Delay-Ms", out string delay))
                {
                    Thread.Sleep(int.Parse(delay));
                }

                // The add-in reads the reply line by line and joins the lines with "\n", so the
                // content is sent, and counted, as it will be rebuilt there.
                string reply = string.Join("\n", Encoding.UTF8.GetString(content).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
                headers.TryGetValue("X-NxPacketID", out string packetId);
                output.WriteLine("HTTP/1.1 200 OK");
                output.WriteLine("X-NxPacketID: " + packetId);
                output.WriteLine("Content-Length: " + Encoding.UTF8.GetByteCount(reply));
                output.WriteLine();
                output.WriteLine(reply);
                output.WriteLine("idle");
                output.Flush();
            }
        }

        /// <summary>
        /// One line of UTF-8 text without its line end; null at the end of the input.
        /// </summary>
        private static string ReadLine(Stream input)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = input.ReadByte()) >= 0 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            if (b < 0 && bytes.Count == 0)
            {
                return null;
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }
}
