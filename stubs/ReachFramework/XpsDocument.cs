// Stand-in for ReachFramework's System.Windows.Xps.Packaging, which Mono lacks: it writes the
// sequence, document, page, image and print ticket parts that XpsExporter asks for into a
// System.IO.Packaging package. Only the members that XpsExporter calls are here.
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Xps.Packaging
{
    public enum XpsImageType
    {
        JpegImageType,
        PngImageType,
        TiffImageType
    }

    public interface IXpsFixedDocumentSequenceWriter
    {
        IXpsFixedDocumentWriter AddFixedDocument();
        void Commit();
    }

    public interface IXpsFixedDocumentWriter
    {
        IXpsFixedPageWriter AddFixedPage();
        void Commit();
    }

    public interface IXpsFixedPageWriter
    {
        XpsImage AddImage(XpsImageType imageType);
        XmlWriter XmlWriter { get; }
        PrintTicket PrintTicket { set; }
        void Commit();
    }

    /// <summary>
    /// An XPS document written into a package that stays the caller's to open and close.
    /// </summary>
    public class XpsDocument : IDisposable
    {
        private readonly Package _package;

        public XpsDocument(Package package)
        {
            _package = package;
        }

        public IXpsFixedDocumentSequenceWriter AddFixedDocumentSequence()
        {
            var part = XpsParts.Create(_package, "/FixedDocumentSequence.fdseq",
                "application/vnd.ms-package.xps-fixeddocumentsequence+xml");
            _package.CreateRelationship(part.Uri, TargetMode.Internal, XpsParts.Schema + "/fixedrepresentation");
            return new SequenceWriter(part);
        }

        /// <summary>
        /// Every part is written by its writer's Commit and the package is not this document's, so
        /// closing leaves nothing to do, however often it is called.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class XpsImage : IDisposable
    {
        private readonly PackagePart _part;
        private Stream _stream;

        internal XpsImage(PackagePart part)
        {
            _part = part;
        }

        /// <summary>
        /// The image part's name, which a page's markup uses to refer to it.
        /// </summary>
        public Uri Uri
        {
            get { return _part.Uri; }
        }

        public Stream GetStream()
        {
            return _stream = _part.GetStream(FileMode.Create);
        }

        public void Commit()
        {
            if (_stream != null)
            {
                _stream.Close();
            }
        }

        public void Dispose()
        {
            Commit();
        }
    }

    internal static class XpsParts
    {
        internal const string Schema = "http://schemas.microsoft.com/xps/2005/06";

        internal static PackagePart Create(Package package, string name, string contentType)
        {
            return package.CreatePart(new Uri(name, UriKind.Relative), contentType);
        }

        /// <summary>
        /// Writes the markup of a sequence or a document: the root element with one child per
        /// part, in order, naming the part in its Source attribute.
        /// </summary>
        internal static void WriteReferences(PackagePart part, string root, string child,
            IEnumerable<PackagePart> parts)
        {
            XNamespace ns = Schema;
            using (var stream = part.GetStream(FileMode.Create))
            {
                new XElement(ns + root,
                    parts.Select(p => new XElement(ns + child, new XAttribute("Source", p.Uri)))).Save(stream);
            }
        }
    }

    internal class SequenceWriter : IXpsFixedDocumentSequenceWriter
    {
        private readonly PackagePart _part;
        private readonly List<PackagePart> _documents = new List<PackagePart>();

        internal SequenceWriter(PackagePart part)
        {
            _part = part;
        }

        public IXpsFixedDocumentWriter AddFixedDocument()
        {
            string folder = "/Documents/" + (_documents.Count + 1);
            var part = XpsParts.Create(_part.Package, folder + "/FixedDocument.fdoc",
                "application/vnd.ms-package.xps-fixeddocument+xml");
            _documents.Add(part);
            return new DocumentWriter(part, folder);
        }

        public void Commit()
        {
            XpsParts.WriteReferences(_part, "FixedDocumentSequence", "DocumentReference", _documents);
        }
    }

    internal class DocumentWriter : IXpsFixedDocumentWriter
    {
        private readonly PackagePart _part;
        private readonly string _folder;
        private readonly List<PackagePart> _pages = new List<PackagePart>();

        internal DocumentWriter(PackagePart part, string folder)
        {
            _part = part;
            _folder = folder;
        }

        public IXpsFixedPageWriter AddFixedPage()
        {
            int number = _pages.Count + 1;
            var part = XpsParts.Create(_part.Package, _folder + "/Pages/" + number + ".fpage",
                "application/vnd.ms-package.xps-fixedpage+xml");
            _pages.Add(part);
            return new PageWriter(part, _folder, _folder + "/Metadata/Page" + number + "_PT.xml");
        }

        public void Commit()
        {
            XpsParts.WriteReferences(_part, "FixedDocument", "PageContent", _pages);
        }
    }

    internal class PageWriter : IXpsFixedPageWriter
    {
        private readonly PackagePart _part;
        private readonly string _folder;
        private readonly string _printTicketName;
        private XmlWriter _xmlWriter;

        internal PageWriter(PackagePart part, string folder, string printTicketName)
        {
            _part = part;
            _folder = folder;
            _printTicketName = printTicketName;
        }

        public PrintTicket PrintTicket { private get; set; }

        /// <summary>
        /// Writes UTF-8 into the page part; the caller writes the whole FixedPage markup.
        /// </summary>
        public XmlWriter XmlWriter
        {
            get
            {
                return _xmlWriter ?? (_xmlWriter = XmlWriter.Create(_part.GetStream(FileMode.Create),
                    new XmlWriterSettings { CloseOutput = true }));
            }
        }

        /// <summary>
        /// Adds an image part under the document's Resources/Images folder, required by this page.
        /// </summary>
        public XpsImage AddImage(XpsImageType imageType)
        {
            string[] kind = imageType == XpsImageType.JpegImageType ? new[] { "jpeg", ".jpg" }
                : imageType == XpsImageType.PngImageType ? new[] { "png", ".png" }
                : new[] { "tiff", ".tif" };
            var part = XpsParts.Create(_part.Package, _folder + "/Resources/Images/" + Guid.NewGuid() + kind[1],
                "image/" + kind[0]);
            _part.CreateRelationship(part.Uri, TargetMode.Internal, XpsParts.Schema + "/required-resource");
            return new XpsImage(part);
        }

        /// <summary>
        /// Closes the page markup and writes the print ticket, if one was set, as a part of its own.
        /// </summary>
        public void Commit()
        {
            XmlWriter.Close();
            if (PrintTicket == null)
            {
                return;
            }
            var part = XpsParts.Create(_part.Package, _printTicketName, "application/vnd.ms-printing.printticket+xml");
            _part.CreateRelationship(part.Uri, TargetMode.Internal, XpsParts.Schema + "/printticket");
            using (var stream = part.GetStream(FileMode.Create))
            {
                PrintTicket.WriteTo(stream);
            }
        }
    }
}
