using Xunit;

namespace EvnoRix.Tests
{
    public class SoapRequestTests
    {
        private const string Envelope = "<soap:Envelope>...</soap:Envelope>";

        [Fact]
        public void CompleteRequestIsValidWithItsHeadersAndContent()
        {
            // 34 is Envelope's byte length. The lower-case name and padded value check case-blind
            // lookup and trimming.
            var request = new SoapRequest("POST /EvnoRix HTTP/1.1\r\nx-nxpacketid:  7 \r\nContent-Length: 34\r\n\r\n" + Envelope);

            Assert.True(request.Valid);
            Assert.Equal(Envelope, request.Content);
            Assert.True(request.HasHeader("X-NxPacketID"));
            Assert.Equal("7", request.GetHeader("X-NXPACKETID"));
            Assert.Null(request.GetHeader("SOAPAction"));
        }

        [Fact]
        public void RequestCutShortInItsContentIsValidOnceTheRestArrives()
        {
            // The content is 35 UTF-8 bytes, with 'é' counting two, so only whole + "\n" reaches
            // 36. whole alone is one byte short.
            string whole = "POST /EvnoRix HTTP/1.1\nX-NxPacketID: 7\nContent-Length: 36\n\n<é>" + Envelope.Substring(3);
            string head = whole.Substring(0, whole.Length - 5);

            Assert.False(new SoapRequest(head).Valid);
            Assert.False(new SoapRequest(whole.Substring(0, whole.Length - 1)).Valid);
            var request = new SoapRequest(whole + "\n");
            Assert.True(request.Valid);
            Assert.Equal(whole + "\n", request.Request);
        }

        [Fact]
        public void MessageWithoutAWholeNumberContentLengthOrEndOfHeadersIsNotValid()
        {
            Assert.False(new SoapRequest("").Valid);
            Assert.False(new SoapRequest(null).Valid);
            Assert.False(new SoapRequest("POST /EvnoRix HTTP/1.1\r\nX-NxPacketID: 7\r\n\r\n" + Envelope).Valid);
            Assert.False(new SoapRequest("POST /EvnoRix HTTP/1.1\r\nContent-Length: lots\r\n\r\n" + Envelope).Valid);
            // A sign is refused even though the content is longer than any Content-Length.
            Assert.False(new SoapRequest("POST /EvnoRix HTTP/1.1\r\nContent-Length: -1\r\n\r\n" + Envelope).Valid);
            // Without the empty line ending the headers, even Content-Length 0 is not valid.
            Assert.False(new SoapRequest("POST /EvnoRix HTTP/1.1\r\nContent-Length: 0\r\n").Valid);
            // An empty first line is refused, though the rest is a complete message.
            Assert.False(new SoapRequest("\r\nContent-Length: 0\r\n\r\n").Valid);
        }

        [Fact]
        public void BuiltFaultParsesBackValidWithItsPacketId()
        {
            var fault = new SoapRequest("42", "<soap:Fault>ü</soap:Fault>", true);

            Assert.StartsWith("HTTP/1.1 500 Internal Server Error\r\n", fault.Request);
            var parsed = new SoapRequest(fault.Request);
            Assert.True(parsed.Valid);
            Assert.Equal("42", parsed.GetHeader("X-NxPacketID"));
            // 27 bytes: "<soap:Fault>" 12, 'ü' 2, "</soap:Fault>" 13.
            Assert.Equal("27", parsed.GetHeader("Content-Length"));
            Assert.Equal("<soap:Fault>ü</soap:Fault>", parsed.Content);
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", new SoapRequest("42", "", false).Request);
        }
    }
}
