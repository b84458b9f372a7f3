// Stand-in for System.Printing's PrintTicket, which Mono lacks: the page size and orientation
// that XpsExporter sets, written by the XPS stand-in as a Print Schema ticket.
using System.IO;
using System.Text;

namespace System.Printing
{
    public enum PageOrientation
    {
        Portrait,
        Landscape
    }

    public class PageMediaSize
    {
        /// <summary>
        /// Width and height in XPS units of 1/96 inch.
        /// </summary>
        public PageMediaSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    public class PrintTicket
    {
        public PageMediaSize PageMediaSize { get; set; }
        public PageOrientation? PageOrientation { get; set; }

        /// <summary>
        /// Writes the features that are set; the Print Schema measures sizes in whole microns, and
        /// a unit of 1/96 inch is 25400/96 microns.
        /// </summary>
        internal void WriteTo(Stream stream)
        {
            var xml = new StringBuilder("<psf:PrintTicket" +
                " xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\"" +
                " xmlns:psk=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords\"" +
                " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"" +
                " xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" version=\"1\">");
            if (PageMediaSize != null)
            {
                xml.Append("<psf:Feature name=\"psk:PageMediaSize\"><psf:Option>")
                    .Append(ScoredProperty("psk:MediaSizeWidth", PageMediaSize.Width))
                    .Append(ScoredProperty("psk:MediaSizeHeight", PageMediaSize.Height))
                    .Append("</psf:Option></psf:Feature>");
            }
            if (PageOrientation != null)
            {
                xml.Append("<psf:Feature name=\"psk:PageOrientation\"><psf:Option name=\"psk:")
                    .Append(PageOrientation).Append("\"/></psf:Feature>");
            }
            xml.Append("</psf:PrintTicket>");
            var bytes = Encoding.UTF8.GetBytes(xml.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string ScoredProperty(string name, double units)
        {
            return "<psf:ScoredProperty name=\"" + name + "\"><psf:Value xsi:type=\"xsd:integer\">" +
                (long)Math.Round(units * 25400 / 96) + "</psf:Value></psf:ScoredProperty>";
        }
    }
}
