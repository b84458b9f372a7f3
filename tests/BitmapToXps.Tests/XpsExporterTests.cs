/*
 * Runs the BitmapToXps program through its entry point and calls XpsExporter directly, on images
 * drawn into a fresh temporary folder, then reopens each produced package to check what was
 * written. RunProgram captures everything the program prints by swapping Console.Out, and
 * MakeImage writes solid-colour bitmaps in a chosen format. ReadPages follows relationships from
 * the package root to the sequence, its first document, each page, that page's image part and its
 * print ticket. It returns per-page sizes, image content type, orientation and media size for the
 * assertions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Windows.Xps.Packaging;
using System.Xml.Linq;
using PeldaLin;
using Xunit;

namespace BitmapToXps.Tests
{
    /// <summary>
    /// Runs the program and the library on images made in a temporary folder, then reads the .xps
    /// back with System.IO.Packaging.
    /// </summary>
    public class XpsExporterTests : IDisposable
    {
        private const string Xps = "http://schemas.microsoft.com/xps/2005/06";
        private const string Usage = "Описание использования программы:";

        /// <summary>
        /// A random name under the temporary path gives each test instance its own folder, which
        /// the constructor creates and Dispose deletes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public XpsExporterTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Recursive delete removes the images and the produced .xps files along with the
            // folder.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ProgramPutsEachImageOnAPageSizedByItsResolution()
        {
            string output = RunProgram(MakeImage("wide.png", 800, 400, ImageFormat.Png),
                MakeImage("tall.bmp", 100, 200, ImageFormat.Bmp), Path.Combine(_dir, "out.xps"));

            // On success the program prints nothing, neither an error nor the usage text.
            Assert.Equal("", output);
            var pages = ReadPages(Path.Combine(_dir, "out.xps"));
            Assert.Equal(2, pages.Count);
            // The page is the image plus an equal margin on every side: 800 + 2 × 20 = 840 and 400
            // + 2 × 20 = 440, with the image placed at 20,20.
            Assert.Equal(new[] { 840d, 440d, 20, 20, 800, 400 }, pages[0].Sizes);
            Assert.Equal(new[] { 110d, 210d, 5, 5, 100, 200 }, pages[1].Sizes);
            // The page made from tall.bmp carries a PNG image part, so a BMP input is stored as
            // PNG.
            Assert.Equal("image/png", pages[1].ImageType);
        }

        [Fact]
        public void ProgramWithOneArgumentPrintsUsage()
        {
            string output = RunProgram(Path.Combine(_dir, "out.xps"));

            Assert.StartsWith("Количество входных параметров должно быть два и более." + Environment.NewLine + Usage,
                output);
            // The folder was empty before the run, so an empty folder afterwards means no .xps was
            // created.
            Assert.Empty(Directory.GetFileSystemEntries(_dir));
        }

        [Fact]
        public void ProgramReportsAFailingStepAndLeavesNoTemporaryFolder()
        {
            // Snapshot of the program's working folders in the temporary path, compared after both
            // failing runs to show that each run removed its own.
            var before = TemporaryFolders();
            string gif = MakeImage("a.gif", 10, 10, ImageFormat.Gif);
            string missing = Path.Combine(_dir, "missing.png");

            string output = RunProgram(gif, Path.Combine(_dir, "gif.xps"));
            Assert.StartsWith("Формат изображения не поддерживается в xps-документах. FormatId = ", output);
            // The error message ends with the quoted input path, followed directly by the usage
            // text.
            Assert.Contains("a.gif\"" + Environment.NewLine + Usage, output);
            // The expected text comes from a FileNotFoundException built with the same path, so it
            // matches the runtime's own wording.
            Assert.StartsWith(new FileNotFoundException(missing).Message + Environment.NewLine + Usage,
                RunProgram(missing, Path.Combine(_dir, "missing.xps")));
            Assert.Equal(before, TemporaryFolders());
        }

        [Fact]
        public void DefaultLayoutFitsEachImageIntoA4TurnedToItsShape()
        {
            new XpsExporter().CreateXpsDocumentFromImages(new[]
            {
                MakeImage("tall.png", 100, 200, ImageFormat.Png),
                MakeImage("wide.png", 300, 100, ImageFormat.Png)
            }, Path.Combine(_dir, "out.xps"));

            var pages = ReadPages(Path.Combine(_dir, "out.xps"));
            // A4 portrait is 793.76 × 1122.56 units; the 100 × 200 image is scaled to the full
            // height 1122.56, giving width 561.28 at 0,0.
            Assert.Equal(new[] { 793.76, 1122.56, 0, 0, 561.28, 1122.56 }, pages[0].Sizes);
            Assert.Equal("psk:Portrait", pages[0].Orientation);
            // The wide image turns the page landscape; 300 × 100 scaled to width 1122.56 gives
            // height 1122.56 / 3 ≈ 374.19.
            Assert.Equal(new[] { 1122.56, 793.76, 0, 0, 1122.56, 374.19 }, pages[1].Sizes);
            Assert.Equal("psk:Landscape", pages[1].Orientation);
            // Media width comes first, so the landscape page reports the long side: about 1122.56
            // × 25400 / 96 ≈ 297011 microns.
            Assert.Equal(new[] { "297011", "210016" }, pages[1].MediaSize);
        }

        [Fact]
        public void AddImagesToXpsDocumentWritesIntoTheCallersPackage()
        {
            string path = Path.Combine(_dir, "own.xps");
            // The package must be closed before ReadPages reopens the file, which the using block
            // ensures.
            using (var package = Package.Open(path, FileMode.Create, FileAccess.ReadWrite))
            {
                new XpsExporter().AddImagesToXpsDocument(new[] { MakeImage("a.png", 20, 10, ImageFormat.Png) },
                    new XpsDocument(package));
            }

            var page = ReadPages(path).Single();
            // Even a small 20 × 10 image gets a full A4 page, turned landscape for its wide shape.
            Assert.Equal(new[] { 1122.56, 793.76 }, page.Sizes.Take(2));
            Assert.Equal("image/png", page.ImageType);
        }

        [Fact]
        public void EachFrameOfATiffBecomesAPage()
        {
            // A relative path resolved against the working directory; the file is expected to hold
            // three frames.
            new XpsExporter().CreateXpsDocumentFromImages(new[] { "frames.tif" }, Path.Combine(_dir, "out.xps"));

            var pages = ReadPages(Path.Combine(_dir, "out.xps"));
            Assert.Equal(3, pages.Count);
            Assert.All(pages, page => Assert.Equal("image/tiff", page.ImageType));
        }

        private static string RunProgram(params string[] args)
        {
            // Console.Out is restored in finally, so output stays captured only during this run
            // even if the entry point throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The entry point is static, hence the null target; args is wrapped as its single
                // parameter.
                Assembly.Load("BitmapToXps").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string MakeImage(string name, int width, int height, ImageFormat format)
        {
            string path = Path.Combine(_dir, name);
            using (var bitmap = new Bitmap(width, height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SteelBlue);
                }
                bitmap.Save(path, format);
            }
            return path;
        }

        private static string[] TemporaryFolders()
        {
            // Name pattern of the program's temporary working folders.
            return Directory.GetDirectories(Path.GetTempPath(), "__BitmapToXps__*");
        }

        private class Page
        {
            /// <summary>
            /// The page's Width and Height, then the image's Viewport: X, Y, width, height; rounded to
            /// two decimals.
            /// </summary>
            public double[] Sizes;
            public string ImageType;
            public string Orientation;
            /// <summary>
            /// Microns as text, in the ticket's order: width, then height.
            /// </summary>
            public string[] MediaSize;
        }

        /// <summary>
        /// Follows the package from its fixed representation to each page, the image part that the
        /// page's ImageBrush names and the page's print ticket.
        /// </summary>
        private static List<Page> ReadPages(string path)
        {
            XNamespace ns = Xps;
            XNamespace psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
            using (var package = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                var root = new Uri("/", UriKind.Relative);
                // The package-level relationship target is resolved against the root "/".
                var sequence = Follow(root, package.GetRelationshipsByType(Xps + "/fixedrepresentation").Single().TargetUri);
                // Only the first DocumentReference is followed.
                var document = Follow(sequence, Load(package, sequence).Root.Element(ns + "DocumentReference")
                    .Attribute("Source").Value);
                return Load(package, document).Root.Elements(ns + "PageContent").Select(content =>
                {
                    var pageUri = Follow(document, content.Attribute("Source").Value);
                    var page = Load(package, pageUri).Root;
                    // Single throws unless the page holds exactly one ImageBrush.
                    var brush = page.Descendants(ns + "ImageBrush").Single();
                    var ticket = Load(package, Follow(pageUri, package.GetPart(pageUri)
                        .GetRelationshipsByType(Xps + "/printticket").Single().TargetUri)).Root;
                    // Keyed by feature name; a duplicate name would make ToDictionary throw.
                    var features = ticket.Elements(psf + "Feature").ToDictionary(f => f.Attribute("name").Value);
                    return new Page
                    {
                        Sizes = new[] { page.Attribute("Width").Value, page.Attribute("Height").Value }
                            .Concat(brush.Attribute("Viewport").Value.Split(','))
                            .Select(v => Math.Round(double.Parse(v, CultureInfo.InvariantCulture), 2)).ToArray(),
                        ImageType = package.GetPart(Follow(pageUri, brush.Attribute("ImageSource").Value)).ContentType,
                        Orientation = features["psk:PageOrientation"].Element(psf + "Option").Attribute("name").Value,
                        MediaSize = features["psk:PageMediaSize"].Descendants(psf + "Value").Select(v => v.Value).ToArray()
                    };
                }).ToList();
            }
        }

        private static Uri Follow(Uri source, object target)
        {
            // Relationship targets arrive as Uri and Source attributes as strings; both are
            // resolved relative to the source part's name.
            return PackUriHelper.ResolvePartUri(source, target as Uri ?? new Uri((string)target, UriKind.Relative));
        }

        private static XDocument Load(Package package, Uri part)
        {
            // XDocument.Load reads the whole part before the stream is closed.
            using (var stream = package.GetPart(part).GetStream(FileMode.Open, FileAccess.Read))
            {
                return XDocument.Load(stream);
            }
        }
    }
}
