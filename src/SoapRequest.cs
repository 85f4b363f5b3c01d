using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvnoRix
{
    /// <summary>
    /// An HTTP-style message on the channel: a start line, "Name: value" headers, an empty line,
    /// then Content-Length UTF-8 bytes of content. Lines end in "\r\n" or "\n".
    /// </summary>
    class SoapRequest
    {
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The message text as given.
        /// </summary>
        public string Request { get; }

        /// <summary>
        /// The text after the empty line that ends the headers; "" when there is none.
        /// </summary>
        public string Content { get; } = "";

        /// <summary>
        /// True when the headers are ended and at least Content-Length bytes of content arrived.
        /// </summary>
        public bool Valid { get; }

        public SoapRequest(string data)
        {
            Request = data;
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            bool headersEnded = false;
            int position = 0;
            for (int lineNumber = 0; !headersEnded; lineNumber++)
            {
                int end = data.IndexOf('\n', position);
                if (end < 0)
                {
                    return;
                }

                string line = data.Substring(position, end - position).TrimEnd('\r');
                position = end + 1;

                if (line.Length == 0)
                {
                    // A message starts with its start line, never with an empty line.
                    if (lineNumber == 0)
                    {
                        return;
                    }
                    headersEnded = true;
                }
                else if (lineNumber > 0)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }
            }

            Content = data.Substring(position);
            Valid = int.TryParse(GetHeader(@"Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out int contentLength)
                && Encoding.UTF8.GetByteCount(Content) >= contentLength;
        }

        /// <summary>
        /// Builds a reply to the call packetId; a fault goes with status 500, as SOAP 1.1 sends it.
        /// </summary>
        public SoapRequest(string packetId, string content, bool isFault)
            : this((isFault ? "HTTP/1.1 500 Internal Server Error" : "HTTP/1.1 200 OK") + "\r\n"
                  + "X-NxPacketID: " + packetId + "\r\n"
                  + "Content-Length: " + Encoding.UTF8.GetByteCount(content) + "\r\n"
                  + "\r\n"
                  + content)
        {
        }

        public bool HasHeader(string name)
        {
            return headers.ContainsKey(name);
        }

        /// <summary>
        /// The trimmed value of the header, or null when it is absent.
        /// </summary>
        public string GetHeader(string name)
        {
            return headers.TryGetValue(name, out string value) ? value : null;
        }
    }
}
