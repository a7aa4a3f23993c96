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
            typeof(ThumbnailCreator).GetField("_canvasWidth", flags).SetValue(creator, width);
            typeof(ThumbnailCreator).GetField("_canvasHeight", flags).SetValue(creator, height);
            return creator;
        }

        [Fact]
        public void NamesMoveIntoThumbnailFolderAndCarrySizeOrPages()
        {
            var creator = CreatorFor(800, 600);

            Assert.Equal("/x/sImage Docs Thumbnail/scan_800%600_png_small.jpeg",
                creator.CreateThumbNailFileName("/x/sImage Docs/scan.png", 1));
            Assert.Equal("/x/sImage Docs Thumbnail/doc_snd$PDF2JPEG_800%600_pdf_small.jpeg",
                creator.CreateThumbNailFileName("/x/sImage Docs/doc.pdf", 1));
            Assert.Equal("/x/sImage Docs Thumbnail/doc_snd$PDF2JPEG_snd$MultiPDF2JPEG%3_PDF_small.jpeg",
                creator.CreateThumbNailFileName("/x/sImage Docs/doc.PDF", 3));
        }

        [Fact]
        public void OriginalNameIsFoundOnlyForAnExistingSource()
        {
            string docs = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "sImage Docs");
            Directory.CreateDirectory(docs);
            string source = Path.Combine(docs, "scan.png");
            File.WriteAllText(source, "");
            var creator = CreatorFor(800, 600);
            string thumbnail = creator.CreateThumbNailFileName(source, 1);

            Assert.Equal(source, creator.getOriginalFileNameFromThumbNail(thumbnail));
            Assert.Equal("", creator.getOriginalFileNameFromThumbNail(thumbnail.Replace("scan_", "gone_")));
            Assert.Equal("", creator.getOriginalFileNameFromThumbNail(Path.Combine(docs, "scan_800%600_png.jpeg")));
        }
    }
}
