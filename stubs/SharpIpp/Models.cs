// Stand-in for the SharpIpp package (not served by NuGet): the request models that IPP.cs fills.
// Enum members are spelled as IPP.cs spells them; the IPP enum values are those of RFC 8011.
using System;
using System.IO;

namespace SharpIpp.Models
{
    public class PrintJobRequest
    {
        public Stream Document { get; set; }
        public PrintJobOperationAttributes OperationAttributes { get; set; }
        public SharpIpp.Protocol.Models.JobTemplateAttributes JobTemplateAttributes { get; set; }
    }

    public class PrintJobOperationAttributes
    {
        public Uri PrinterUri { get; set; }
        public string JobName { get; set; }
        public bool? IppAttributeFidelity { get; set; }
        public string DocumentName { get; set; }
        public SharpIpp.Protocol.Models.Compression? Compression { get; set; }
        public string DocumentFormat { get; set; }
        public string DocumentNaturalLanguage { get; set; }
    }

    public class PrintJobResponse
    {
        /// <summary>status-code of the printer's answer (0x0000-0x00FF: successful).</summary>
        public short StatusCode { get; set; }
    }
}

namespace SharpIpp.Protocol.Models
{
    public class JobTemplateAttributes
    {
        public int? Copies { get; set; }
        public MultipleDocumentHandling? MultipleDocumentHandling { get; set; }
        public Finishings? Finishings { get; set; }
        public Range[] PageRanges { get; set; }
        public Sides? Sides { get; set; }
        public int? NumberUp { get; set; }
        public Orientation? OrientationRequested { get; set; }
        public Resolution? PrinterResolution { get; set; }
        public PrintQuality? PrintQuality { get; set; }
    }

    // keywords: sent by the explicit map of SharpIppClient
    public enum Compression { none }
    public enum MultipleDocumentHandling { singleDocument }
    public enum Sides { onesided }

    // type2 enums: sent as their integer value
    public enum Finishings { none = 3 }
    public enum Orientation { portrait = 3 }
    public enum PrintQuality { normal = 4 }
    public enum ResolutionUnit : byte { dotsPerInch = 3 }

    public struct Range
    {
        public Range(int lower, int upper) { Lower = lower; Upper = upper; }
        public int Lower { get; }
        public int Upper { get; }
    }

    public struct Resolution
    {
        public Resolution(int width, int height, ResolutionUnit units) { Width = width; Height = height; Units = units; }
        public int Width { get; }
        public int Height { get; }
        public ResolutionUnit Units { get; }
    }
}
