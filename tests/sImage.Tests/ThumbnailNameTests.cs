/*
 * Pins the thumbnail names that ThumbnailCreator builds and the lookup back to the source. A name
 * moves from the sImage Docs folder to sImage Docs Thumbnail and carries either width%height or,
 * for PDFs and multi-page TIFFs, a marker with a page count. The reverse lookup only answers for a
 * source that exists on disk.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using sImage.Save;
using Xunit;

namespace sImage.Tests
{
    public class ThumbnailNameTests
    {
        // getImageWidthAndHeight decodes with WPF, which Mono lacks, so the size it would read is set here.
        private static ThumbnailCreator CreatorFor(int width, int height)
        {
            var creator = new ThumbnailCreator();
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // The field names must match exactly. If one is renamed, GetField returns null and
            // SetValue throws.
            typeof(ThumbnailCreator).GetField("_canvasWidth", flags).SetValue(creator, width);
            typeof(ThumbnailCreator).GetField("_canvasHeight", flags).SetValue(creator, height);
            return creator;
        }

        private static string DocsFolder()
        {
            // The folder must be named sImage Docs because thumbnail paths are made by swapping
            // that segment.
            return Directory.CreateDirectory(Path.Combine(Fixtures.NewFolder(), "sImage Docs")).FullName;
        }

        [Fact]
        public void NamesMoveIntoThumbnailFolderAndCarrySizeOrPages()
        {
            var creator = CreatorFor(800, 600);

            // These paths need not exist. scan.png at 800x600 becomes scan, then 800%600, then
            // png, then _small.jpeg. A one-page PDF adds snd$PDF2JPEG before the size.
            Assert.Equal("/x/sImage Docs Thumbnail/scan_800%600_png_small.jpeg",
                creator.CreateThumbNailFileName("/x/sImage Docs/scan.png", 1));
            Assert.Equal("/x/sImage Docs Thumbnail/doc_snd$PDF2JPEG_800%600_pdf_small.jpeg",
                creator.CreateThumbNailFileName("/x/sImage Docs/doc.pdf", 1));
            // With 3 pages the size is replaced by snd$MultiPDF2JPEG%3, and the extension keeps
            // its case.
            Assert.Equal("/x/sImage Docs Thumbnail/doc_snd$PDF2JPEG_snd$MultiPDF2JPEG%3_PDF_small.jpeg",
                creator.CreateThumbNailFileName("/x/sImage Docs/doc.PDF", 3));
        }

        [Fact]
        public void OriginalNameIsFoundOnlyForAnExistingSource()
        {
            string docs = DocsFolder();
            string source = Path.Combine(docs, "scan.png");
            File.WriteAllText(source, "");
            var creator = CreatorFor(800, 600);
            string thumbnail = creator.CreateThumbNailFileName(source, 1);

            Assert.Equal(source, creator.getOriginalFileNameFromThumbNail(thumbnail));
            // A thumbnail whose source is missing and a name without _small both give an empty
            // string.
            Assert.Equal("", creator.getOriginalFileNameFromThumbNail(thumbnail.Replace("scan_", "gone_")));
            Assert.Equal("", creator.getOriginalFileNameFromThumbNail(Path.Combine(docs, "scan_800%600_png.jpeg")));

            string pdf = Path.Combine(docs, "doc.pdf");
            File.WriteAllText(pdf, "");
            // PDF thumbnails map back whether they hold the size or the page-count marker.
            Assert.Equal(pdf, creator.getOriginalFileNameFromThumbNail(creator.CreateThumbNailFileName(pdf, 1)));
            Assert.Equal(pdf, creator.getOriginalFileNameFromThumbNail(creator.CreateThumbNailFileName(pdf, 3)));
        }

        [Fact]
        public void TiffNamesCarrySizeOrPageCountAndMapBack()
        {
            string docs = DocsFolder();
            // Derived by the same segment swap that the expected names rely on.
            string thumbnails = docs.Replace("sImage Docs", "sImage Docs Thumbnail");
            string single = Fixtures.Tiff(Path.Combine(docs, "one.tif"), new Size(800, 600));
            string multi = Fixtures.Tiff(Path.Combine(docs, "pages.tif"), new Size(800, 600), new Size(30, 40), new Size(50, 60));
            var creator = CreatorFor(800, 600);

            // Unlike PDFs, TIFF pages are counted from the file: one page uses the 800%600 form
            // set in CreatorFor. Three pages give snd$MultiTIFF2JPEG%3 with no size.
            Assert.Equal(Path.Combine(thumbnails, "one_800%600_tif_small.jpeg"), creator.CreateThumbNailFileName(single, 1));
            string multiName = creator.CreateThumbNailFileName(multi, 1);
            Assert.Equal(Path.Combine(thumbnails, "pages_snd$MultiTIFF2JPEG%3_tif_small.jpeg"), multiName);
            Assert.Equal(multi, creator.getOriginalFileNameFromThumbNail(multiName));
        }
    }
}
