/*
 * Builds an XPS package from image files, with one fixed page per image frame.
 * CreateXpsDocumentFromImages opens the package file and passes the document to
 * AddImagesToXpsDocument. That method creates a scratch folder under the system temp path and runs
 * PreProcessImages, which converts BMP to PNG and splits multi-frame images into one file per
 * frame. WriteToFixedDocument then turns each resulting file into a page. AddImage embeds the
 * image bytes as a package part, and the page markup paints that part with an ImageBrush. The
 * scratch folder is deleted in a finally block whether or not writing succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Windows.Xps.Packaging;

namespace PeldaLin
{
    public class XpsExporter
    {
        /// <summary>
        /// Default page size in XPS units of 1/96 inch; it is swapped for images wider than tall
        /// and replaced entirely when pages are sized from image resolution.
        /// </summary>
        private const double PageWidth = 793.76;
        private const double PageHeight = 1122.56;
        /// <summary>
        /// Margin on each side, as a percent of the larger scaled image dimension; it is used only
        /// when pages are sized from image resolution.
        /// </summary>
        private const double MarginPercent = 2.5;

        /// <summary>
        /// FileMode.Create overwrites an existing file at xpsPath. When useImageResolution is
        /// false, every page uses the default size.
        /// </summary>
        public void CreateXpsDocumentFromImages(IEnumerable<string> imagesPath, string xpsPath,
            bool useImageResolution = false)
        {
            using (Package package = Package.Open(xpsPath, FileMode.Create, FileAccess.ReadWrite))
            {
                using (var xpsDocument = new XpsDocument(package))
                {
                    AddImagesToXpsDocument(imagesPath, xpsDocument, useImageResolution);
                }
            }
        }

        /// <summary>
        /// All pages go into one new fixed document inside one new document sequence. The document
        /// writer is committed before the sequence writer, and then xpsDocument is closed.
        /// </summary>
        public void AddImagesToXpsDocument(IEnumerable<string> imagesPath, XpsDocument xpsDocument,
            bool useImageResolution = false)
        {
            var seqWriter = xpsDocument.AddFixedDocumentSequence();
            var docWriter = seqWriter.AddFixedDocument();
            var tempDirName = CreateTempDir();
            try
            {
                // The list is fully built before any page is written, so a codec failure in any
                // input is thrown before pages are added.
                IEnumerable<string> tempImagesFilename = PreProcessImages(imagesPath, tempDirName);
                WriteToFixedDocument(tempImagesFilename, docWriter, useImageResolution);
                docWriter.Commit();
                seqWriter.Commit();
                xpsDocument.Close();
            }
            finally
            {
                // The recursive delete removes the PNG conversions and split frames even when an
                // exception escapes.
                Directory.Delete(tempDirName, true);
            }
        }

        /// <summary>
        /// Random names have their dot removed and get a fixed prefix; the loop retries until a
        /// name is not already taken, and then creates the folder.
        /// </summary>
        private string CreateTempDir()
        {
            string tempDirName;
            string tempPath = Path.GetTempPath();
            do
            {
                tempDirName = Path.Combine(tempPath,
                    "__BitmapToXps__" + Path.GetRandomFileName().Replace(".", string.Empty));
            } while (Directory.Exists(tempDirName));
            Directory.CreateDirectory(tempDirName);
            return tempDirName;
        }

        /// <summary>
        /// For each file, the image is embedded, the page size and image rectangle are computed,
        /// and the FixedPage markup and print ticket are written before the page is committed.
        /// </summary>
        private void WriteToFixedDocument(IEnumerable<string> imagesFilenames, IXpsFixedDocumentWriter docWriter,
            bool useImageResolution = false)
        {
            foreach (var imageFilename in imagesFilenames)
            {
                IXpsFixedPageWriter pageWriter = docWriter.AddFixedPage();
                var imageInfo = AddImage(pageWriter, imageFilename);
                double pageWidth = PageWidth;
                double pageHeight = PageHeight;
                double imageWidth = PageWidth;
                double imageHeight = PageHeight;
                double margin = 0;
                if (useImageResolution)
                {
                    // Pixel counts are converted to 1/96-inch units, and the page grows by a
                    // margin on every side. Example: a 1000×500 px image at 200 dpi gives 480×240,
                    // a margin of max(12, 6) = 12, and a 504×264 page.
                    imageWidth = (imageInfo.Width / imageInfo.HorizontalResolution) * 96;
                    imageHeight = (imageInfo.Height / imageInfo.VerticalResolution) * 96;
                    margin = imageWidth*MarginPercent/100;
                    margin = Math.Max(imageHeight*MarginPercent/100, margin);
                    pageWidth = imageWidth + 2*margin;
                    pageHeight = imageHeight + 2*margin;
                }
                else if (imageInfo.Width > imageInfo.Height)
                {
                    // Without resolution sizing, landscape images get the default size swapped and
                    // no margin.
                    pageWidth = PageHeight;
                    pageHeight = PageWidth;
                    imageWidth = PageHeight;
                    imageHeight = PageWidth;
                }

                // The image's aspect ratio; for a 2000×1000 image it is 0.5.
                double heightWidthRatio = (double)imageInfo.Height / imageInfo.Width;
                double widthRect;
                double heightRect;
                double rectX = margin;
                double rectY = margin;
                // The image is fitted into imageWidth×imageHeight while keeping its aspect ratio.
                // If the page is relatively taller than the image, width is the limit; otherwise
                // height is. Example: ratio 0.5 on the swapped default page gives 793.76/1122.56 ≈
                // 0.707 > 0.5, so the image is 1122.56 wide and 561.28 high. It sits at the
                // top-left corner because the margin is 0.
                if (pageHeight / pageWidth > heightWidthRatio)
                {
                    widthRect = imageWidth;
                    heightRect = widthRect * heightWidthRatio;
                }
                else
                {
                    heightRect = imageHeight;
                    widthRect = heightRect / heightWidthRatio;
                }

                // The en-US culture keeps a dot as the decimal separator in the numeric
                // attributes. The Viewbox is the whole image in 1/96-inch units, the Viewport is
                // the fitted rectangle, and the Path covers the entire page. With TileMode None
                // the brush paints only inside the Viewport. Doubled braces survive string.Format
                // as literal StaticResource markup.
                string xml = 
                    string.Format(new CultureInfo("en-US"),
                        "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" xmlns:x=\"http://schemas.microsoft.com/xps/2005/06/resourcedictionary-key\" xml:lang=\"en-us\" Width=\"{3}\" Height=\"{4}\">\r\n" +
                        "  <FixedPage.Resources>\r\n" +
                        "    <ResourceDictionary>\r\n" +
                        "      <ImageBrush x:Key=\"b0\" ViewportUnits=\"Absolute\" TileMode=\"None\" ViewboxUnits=\"Absolute\" Viewbox=\"0,0,{0},{1}\" Viewport=\"{7},{8},{5},{6}\" ImageSource=\"{2}\"/>\r\n" +
                        "    </ResourceDictionary>\r\n" +
                        "  </FixedPage.Resources>\r\n" +
                        "  <Canvas RenderTransform=\"1, 0, 0, 1, 0, 0\">\r\n" +
                        "    <Path Fill=\"{{StaticResource b0}}\" RenderTransform=\"1, 0, 0, 1, 0, 0\" Data=\"F0 M 0, 0 L {3}, 0 {3}, {4} 0, {4}Z\"/>\r\n" +
                        "  </Canvas>\r\n" +
                        "</FixedPage>",
                        imageInfo.Width*96d/imageInfo.HorizontalResolution,
                        imageInfo.Height*96d/imageInfo.VerticalResolution,
                        imageInfo.Uri,
                        pageWidth, pageHeight,
                        widthRect, heightRect,
                        rectX, rectY);

                pageWriter.XmlWriter.WriteRaw(xml);
                // The media size matches the page size, and the orientation is landscape only when
                // the page is strictly wider than tall.
                pageWriter.PrintTicket = new PrintTicket
                {
                    PageMediaSize = new PageMediaSize(pageWidth, pageHeight),
                    PageOrientation = (pageWidth > pageHeight) ? PageOrientation.Landscape : PageOrientation.Portrait
                };
                pageWriter.Commit();
            }
        }
        
        /// <summary>
        /// Metadata read from an image file. Uri holds the source file name until AddImage replaces
        /// it with the URI of the image part inside the package, which the page markup references.
        /// </summary>
        class ImageInfo
        {
            public int Width;
            public int Height;
            public float HorizontalResolution;
            public float VerticalResolution;
            public XpsImageType XpsImageType;
            public string Uri;
        }

        /// <summary>
        /// Metadata is read first, so an unsupported format throws before any part is added. The
        /// file's bytes are then copied unchanged into a new image part of the matching type.
        /// </summary>
        private static ImageInfo AddImage(IXpsFixedPageWriter pageWriter, string imageFilename)
        {
            var imageInfo = GetImageInfo(imageFilename);

            using (var xpsImage = pageWriter.AddImage(imageInfo.XpsImageType))
            {
                using (var imageStream = xpsImage.GetStream())
                {
                    using (var fileStream = new FileStream(imageFilename, FileMode.Open, FileAccess.Read))
                    {
                        CopyStream(fileStream, imageStream);
                        xpsImage.Commit();
                        imageInfo.Uri = xpsImage.Uri.ToString();
                        return imageInfo;
                    }
                }
            }
        }

        /// <summary>
        /// The image is loaded only to read its format, pixel size and DPI. Only JPEG, PNG and TIFF
        /// map to an XPS image type; any other format with an encoder still throws.
        /// </summary>
        private static ImageInfo GetImageInfo(string imageFilename)
        {
            using (var image = Image.FromFile(imageFilename))
            {
                var encoderInfo = GetImageCodecInfo(image);

                if (encoderInfo == null)
                {
                    throw new FileFormatException(
                        string.Format("Формат изображения не поддерживается. FormatId = {0}, файл \"{1}\"",
                            image.RawFormat.Guid, imageFilename));
                }

                XpsImageType xpsImageType;
                if (ImageFormat.Jpeg.Equals(image.RawFormat))
                {
                    xpsImageType = XpsImageType.JpegImageType;
                }
                else if (ImageFormat.Png.Equals(image.RawFormat))
                {
                    xpsImageType = XpsImageType.PngImageType;
                }
                else if (ImageFormat.Tiff.Equals(image.RawFormat))
                {
                    xpsImageType = XpsImageType.TiffImageType;
                }
                else
                {
                    throw new FileFormatException(
                        string.Format("Формат изображения не поддерживается в xps-документах. FormatId = {0}, файл \"{1}\"",
                            image.RawFormat.Guid, imageFilename));
                }

                return new ImageInfo
                {
                    XpsImageType = xpsImageType,
                    Width = image.Size.Width,
                    Height = image.Size.Height,
                    HorizontalResolution = image.HorizontalResolution,
                    VerticalResolution = image.VerticalResolution,
                    Uri = imageFilename
                };
            }
        }

        /// <summary>
        /// Returns null when GDI+ has no encoder for the image's raw format, and callers treat that
        /// as unsupported.
        /// </summary>
        private static ImageCodecInfo GetImageCodecInfo(Image image)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(t => t.FormatID == image.RawFormat.Guid);
        }

        /// <summary>
        /// Copies srcStream.Length bytes in chunks of at most 1 MiB; for example, a 2.5 MiB file
        /// takes passes of 1, 1 and 0.5 MiB.
        /// </summary>
        private static void CopyStream(Stream srcStream, Stream dstStream)
        {
            var bufferSize = (1 << 20);
            var buffer = new byte[bufferSize];
            var length = srcStream.Length;
            while (length > 0)
            {
                long readSize = length > bufferSize ? bufferSize : length;
                srcStream.Read(buffer, 0, (int)readSize);
                dstStream.Write(buffer, 0, (int)readSize);
                length -= readSize;
            }
        }

        /// <summary>
        /// Input order is kept, and each input expands to one or more files, so a three-frame TIFF
        /// gives three consecutive pages.
        /// </summary>
        private IEnumerable<string> PreProcessImages(IEnumerable<string> imagesPath, string tempDirName)
        {
            var tempImagesPath = new List<string>();
            foreach (var imagePath in imagesPath)
            {
                tempImagesPath.AddRange(ConvertImageToFormatGoodForXps(imagePath, tempDirName));
            }
            return tempImagesPath;
        }

        private IEnumerable<string> ConvertImageToFormatGoodForXps(string imageFilename,
            string tempDirName)
        {
            using (var srcImage = Image.FromFile(imageFilename))
            {
                // The frame count comes from the first frame dimension only, and it is reused for
                // every dimension below.
                Guid dimension = srcImage.FrameDimensionsList[0];
                var frameDimension = new FrameDimension(dimension);
                int frameCount = srcImage.GetFrameCount(frameDimension);

                var encoderInfo = GetImageCodecInfo(srcImage);

                if (encoderInfo == null)
                {
                    throw new FileFormatException(
                        string.Format("Формат изображения не поддерживается. FormatId = {0}, файл \"{1}\"",
                            srcImage.RawFormat.Guid, imageFilename));
                }

                // BMP is re-encoded as a single PNG in the temp folder, because GetImageInfo
                // accepts only JPEG, PNG and TIFF.
                if (ImageFormat.Bmp.Equals(srcImage.RawFormat))
                {
                    // Bmp формат поганый.  Конвертируем в PNG.
                    var pngEncoderInfo =
                        ImageCodecInfo.GetImageEncoders().FirstOrDefault(enc => enc.FormatID.Equals(ImageFormat.Png.Guid));
                    if (pngEncoderInfo == null)
                    {
                        throw new FileFormatException("В системе не найден кодек формата png");
                    }
                    string tempFilename = GetTempFileName(tempDirName);
                    srcImage.Save(tempFilename, pngEncoderInfo, null);
                    return new []{ tempFilename };
                }
                
                // Single-frame images that are not BMP are used in place, without being copied.
                if (srcImage.FrameDimensionsList.Length <= 1 && frameCount <= 1)
                    return new [] { imageFilename };

                var imagesFilename = new List<string>();
                EncoderParameters encoderParameters = null;
                // 1-bit TIFF frames are saved with CCITT Group 4 compression. Every other case
                // passes null parameters, which leaves the encoder defaults.
                if (encoderInfo.FormatID.Equals(ImageFormat.Tiff.Guid) &&
                    srcImage.PixelFormat == PixelFormat.Format1bppIndexed)
                {
                    encoderParameters = new EncoderParameters(1);
                    encoderParameters.Param[0] = new EncoderParameter(Encoder.Compression, (long) EncoderValue.CompressionCCITT4);
                }

                // Each frame is selected and saved as its own file through the source format's
                // encoder. For each frame dimension the inner loop runs frameCount times.
                foreach (var guid in srcImage.FrameDimensionsList)
                {
                    for (int i = 0; i < frameCount; i++)
                    {
                        string destFileName = GetTempFileName(tempDirName);
                        var uniqFrameDimension = new FrameDimension(guid);
                        srcImage.SelectActiveFrame(uniqFrameDimension, i);
                        srcImage.Save(destFileName, encoderInfo, encoderParameters);
                        imagesFilename.Add(destFileName);
                    }
                }
                return imagesFilename;
            }
        }

        /// <summary>
        /// Retries until the random name is not present in the temp folder; the file itself is
        /// created later by Image.Save.
        /// </summary>
        private string GetTempFileName(string tempDirName)
        {
            string tempFilename;
            do
            {
                tempFilename = Path.Combine(tempDirName, Path.GetRandomFileName());
            } while (File.Exists(tempFilename));
            return tempFilename;
        }
    }
}
