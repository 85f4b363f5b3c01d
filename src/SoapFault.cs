/*
 * Turns an exception, or four explicit strings, into an indented SOAP 1.1 fault envelope returned
 * as a string. The instance overload maps the exception's HResult, Source and TargetSite to
 * faultcode, faultactor and detail, and builds faultstring by walking the inner-exception chain
 * with its stack traces. The static overload writes the envelope into a MemoryStream through
 * XmlTextWriter, leaves out each fault child whose value is null, then rewinds the stream and
 * reads it back as text.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Text;

namespace EvnoRix
{
    class SoapFault
    {
        public string GenerateSoapFaultXml(Exception exception)
        {
            // The fault code is the decimal text of HResult, so it never matches a namespace case
            // and is written unprefixed. A null Source drops faultactor, and a null TargetSite
            // leaves detail empty. A null exception throws on the HResult access.
            return GenerateSoapFaultXml(exception.HResult.ToString(), GenerateExceptionMessageWithStack(exception), exception.Source, exception.TargetSite?.ToString());
        }

        public static string GenerateSoapFaultXml(string faultcode, string faultstring, string faultactor, string detail)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    xtw.Formatting = Formatting.Indented;
                    xtw.Namespaces = true;

                    xtw.WriteStartDocument();

                    xtw.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                    // Binding the xsi and xsd prefixes on Envelope through the xmlns namespace
                    // puts them in scope for the prefixed fault codes below.
                    xtw.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema-instance");
                    xtw.WriteAttributeString("xmlns", "xsd", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema");

                    string soapFaultCode;
                    if (faultcode == null)
                        soapFaultCode = null;
                    else if (string.IsNullOrEmpty(faultcode))
                        soapFaultCode = faultcode;
                    else
                    {
                        // A prefix is added only when the code equals one of the declared
                        // namespace URIs. Any other code is written as it is, e.g. "12".
                        switch (faultcode)
                        {
                            case "http://schemas.xmlsoap.org/soap/envelope/":
                                soapFaultCode = "soap:" + faultcode;
                                break;

                            case "http://www.w3.org/2001/XMLSchema-instance":
                                soapFaultCode = "xsi:" + faultcode;
                                break;

                            case "http://www.w3.org/2001/XMLSchema":
                                soapFaultCode = "xsd:" + faultcode;
                                break;

                            default:
                                soapFaultCode = faultcode;
                                break;
                        }
                    }
                    xtw.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                    // No prefix is given here, so the writer reuses "soap", which is already bound
                    // to this namespace on Envelope. The child elements written next carry no
                    // namespace and are unqualified.
                    xtw.WriteStartElement("Fault", "http://schemas.xmlsoap.org/soap/envelope/");
                    if (soapFaultCode != null)
                        xtw.WriteElementString("faultcode", soapFaultCode);
                    if (faultstring != null)
                        xtw.WriteElementString("faultstring", faultstring);
                    if (faultactor != null)
                        xtw.WriteElementString("faultactor", faultactor);

                    // A non-null detail is written as escaped text inside the detail element;
                    // null leaves that element empty.
                    xtw.WriteStartElement("detail");
                    if (detail != null)
                        xtw.WriteString(detail);
                    xtw.WriteEndElement();

                    // These close Fault, Body and Envelope in turn; detail was already closed just
                    // above.
                    xtw.WriteEndElement();
                    xtw.WriteEndElement();
                    xtw.WriteEndElement();

                    xtw.WriteEndDocument();

                    // Flushing pushes the writer's buffered output into the MemoryStream, and the
                    // rewind is needed because writing left the position at the end, where
                    // ReadToEnd would return nothing.
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    StreamReader stream = new StreamReader(ms);
                    return stream.ReadToEnd();
                }
            }
        }

        private static string GenerateExceptionMessageWithStack(Exception e)
        {
            StringBuilder ans = new StringBuilder();
            // The walk starts at depth 0 with a limit of 20, so at most 21 messages are written
            // before the skip marker.
            GenerateExceptionMessageWithStack(ans, e, 0, 20);
            return ans.ToString();
        }

        /// <summary>
        /// The output appends recursively: the outer type and message come first, then the whole
        /// inner text, then the outer stack trace. For an outer A wrapping an inner B, this gives
        /// "A: m1 ---&gt; B: m2", then B's trace, then A's.
        /// </summary>
        private static void GenerateExceptionMessageWithStack(StringBuilder ans, Exception e, int currentDepth, int maxDepth)
        {
            ans.Append(e.GetType().FullName);
            ans.Append(": ");
            ans.Append(e.Message);
            if (e.InnerException != null)
            {
                if (currentDepth < maxDepth)
                {
                    ans.Append(" ---> ");
                    GenerateExceptionMessageWithStack(ans, e.InnerException, currentDepth + 1, maxDepth);
                }
                else
                {
                    // The exception at maxDepth still has its own message written; only its inner
                    // chain is replaced by this marker.
                    ans.Append(" ---> SKIPPED DEEPER INNER EXCEPTIONS <--- ");
                }
            }

            // An exception that was never thrown has no stack trace, so nothing is appended for
            // it. Each non-empty trace, including the outermost one, is followed by the end
            // marker.
            if (string.IsNullOrEmpty(e.StackTrace) == false)
            {
                ans.Append(" \r\n");
                ans.Append(e.StackTrace);
                ans.Append(" \r\n   --- End of inner exception stack trace ---");
            }
        }

    }
}
