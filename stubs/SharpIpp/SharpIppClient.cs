// Stand-in for the SharpIpp package (not served by NuGet): SharpIppClient.PrintJobAsync sends a real
// IPP/1.1 Print-Job (RFC 8010/8011) by HTTP POST, Content-Type application/ipp, to the printer URI
// (ipp://host/path -> http://host:631/path, ipps -> https), and throws on an HTTP error or an
// unsuccessful IPP status.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SharpIpp.Models;
using SharpIpp.Protocol.Models;

namespace SharpIpp
{
    public class SharpIppClient : IDisposable
    {
        const byte TagOperation = 0x01, TagJob = 0x02, TagEnd = 0x03;
        const byte TagInteger = 0x21, TagBoolean = 0x22, TagEnum = 0x23, TagResolution = 0x32, TagRange = 0x33;
        const byte TagName = 0x42, TagKeyword = 0x44, TagUri = 0x45, TagCharset = 0x47, TagLanguage = 0x48, TagMimeType = 0x49;

        // IPP keywords of the enum members (RFC 8011 §5.2): named explicitly, not derived from the C# names
        static readonly Dictionary<object, string> Keywords = new Dictionary<object, string>
        {
            { Compression.none, "none" },
            { MultipleDocumentHandling.singleDocument, "single-document" },
            { Sides.onesided, "one-sided" },
        };

        static int requestId;
        readonly HttpClient httpClient = new HttpClient();

        public async Task<PrintJobResponse> PrintJobAsync(PrintJobRequest request, CancellationToken cancellationToken = default)
        {
            var printerUri = request.OperationAttributes.PrinterUri;
            var http = new UriBuilder(printerUri)
            {
                Scheme = printerUri.Scheme == "ipps" ? "https" : "http",
                Port = printerUri.IsDefaultPort ? 631 : printerUri.Port
            };
            var body = new MemoryStream();
            WriteMessage(new BinaryWriter(body), request);
            request.Document.CopyTo(body);
            var content = new ByteArrayContent(body.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");

            using (var response = await httpClient.PostAsync(http.Uri, content, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var answer = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (answer.Length < 8)
                    throw new InvalidOperationException("IPP: no answer from " + printerUri);
                var status = answer[2] << 8 | answer[3];
                if (status > 0x00FF)
                    throw new InvalidOperationException($"IPP: Print-Job to {printerUri} failed, status-code 0x{status:X4}");
                // Only StatusCode is filled here, and the job attributes in the printer's answer,
                // such as job-id, are never read, whereas SharpIpp parses them into the returned
                // response.
                return new PrintJobResponse { StatusCode = (short)status };
            }
        }

        static void WriteMessage(BinaryWriter w, PrintJobRequest request)
        {
            var op = request.OperationAttributes;
            var job = request.JobTemplateAttributes;
            w.Write(new byte[] { 1, 1, 0x00, 0x02 });                      // version 1.1, operation Print-Job
            w.Write(Ints(Interlocked.Increment(ref requestId)));
            w.Write(TagOperation);
            WriteString(w, TagCharset, "attributes-charset", "utf-8");
            WriteString(w, TagLanguage, "attributes-natural-language", "en");
            WriteString(w, TagUri, "printer-uri", op.PrinterUri.ToString());
            WriteString(w, TagName, "job-name", op.JobName);
            if (op.IppAttributeFidelity.HasValue)
                WriteValue(w, TagBoolean, "ipp-attribute-fidelity", new[] { (byte)(op.IppAttributeFidelity.Value ? 1 : 0) });
            WriteString(w, TagName, "document-name", op.DocumentName);
            WriteKeyword(w, "compression", op.Compression);
            WriteString(w, TagMimeType, "document-format", op.DocumentFormat);
            WriteString(w, TagLanguage, "document-natural-language", op.DocumentNaturalLanguage);
            w.Write(TagJob);
            WriteInteger(w, TagInteger, "copies", job.Copies);
            WriteKeyword(w, "multiple-document-handling", job.MultipleDocumentHandling);
            WriteInteger(w, TagEnum, "finishings", (int?)job.Finishings);
            for (int i = 0; i < (job.PageRanges?.Length ?? 0); i++)
                WriteValue(w, TagRange, i == 0 ? "page-ranges" : "", Ints(job.PageRanges[i].Lower, job.PageRanges[i].Upper));
            WriteKeyword(w, "sides", job.Sides);
            WriteInteger(w, TagInteger, "number-up", job.NumberUp);
            WriteInteger(w, TagEnum, "orientation-requested", (int?)job.OrientationRequested);
            if (job.PrinterResolution.HasValue)
            {
                var r = job.PrinterResolution.Value;
                var value = new byte[9];
                Ints(r.Width, r.Height).CopyTo(value, 0);
                value[8] = (byte)r.Units;
                WriteValue(w, TagResolution, "printer-resolution", value);
            }
            WriteInteger(w, TagEnum, "print-quality", (int?)job.PrintQuality);
            w.Write(TagEnd);
            w.Flush();
        }

        static void WriteKeyword(BinaryWriter w, string name, Enum value)
        {
            // Only the three enum members listed in Keywords have a keyword in this stub, so any
            // other value makes the lookup throw KeyNotFoundException, whereas SharpIpp writes a
            // keyword for every member of these enums.
            if (value != null)
                WriteString(w, TagKeyword, name, Keywords[value]);
        }

        static void WriteString(BinaryWriter w, byte tag, string name, string value)
        {
            if (value != null)
                WriteValue(w, tag, name, Encoding.UTF8.GetBytes(value));
        }

        static void WriteInteger(BinaryWriter w, byte tag, string name, int? value)
        {
            if (value.HasValue)
                WriteValue(w, tag, name, Ints(value.Value));
        }

        // attribute: value-tag, name-length, name, value-length, value (an additional value has an empty name)
        static void WriteValue(BinaryWriter w, byte tag, string name, byte[] value)
        {
            w.Write(tag);
            w.Write(Shorts(name.Length));
            w.Write(Encoding.ASCII.GetBytes(name));
            w.Write(Shorts(value.Length));
            w.Write(value);
        }

        static byte[] Shorts(int value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        // big-endian 32-bit integers
        static byte[] Ints(params int[] values)
        {
            var bytes = new byte[4 * values.Length];
            for (int i = 0; i < values.Length; i++)
                for (int b = 0; b < 4; b++)
                    bytes[4 * i + b] = (byte)(values[i] >> (24 - 8 * b));
            return bytes;
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
