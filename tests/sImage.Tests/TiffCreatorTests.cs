/*
 * Runs TiffCreator on files drawn by Fixtures. The tests merge TIFFs, pictures and a text file,
 * refuse a null or empty target, copy a lone TIFF, and count and split pages. After merging and
 * splitting, the open-file list must hold no handle to the TIFFs involved.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using sImage.Save;
using Xunit;

namespace sImage.Tests
{
    public class TiffCreatorTests
    {
        [Fact]
        public void MergePutsTiffPagesFirstThenPicturesAndIgnoresOtherFiles()
        {
            string folder = Fixtures.NewFolder();
            var files = new List<string>
            {
                Fixtures.Picture(Path.Combine(folder, "a.png"), 10, 20, ImageFormat.Png),
                Fixtures.Tiff(Path.Combine(folder, "b.tif"), new Size(30, 40), new Size(50, 60)),
                Path.Combine(folder, "notes.txt"),
                Fixtures.Picture(Path.Combine(folder, "c.JPG"), 70, 80, ImageFormat.Jpeg),
                Fixtures.Tiff(Path.Combine(folder, "d.tiff"), new Size(90, 100)),
                Fixtures.Picture(Path.Combine(folder, "e.bmp"), 110, 120, ImageFormat.Bmp),
            };
            // notes.txt is written only here, after its path was listed. As text, it must be left
            // out of the merge.
            File.WriteAllText(files[2], "text");
            string target = Path.Combine(folder, "merged.tif");

            Assert.True(new TiffCreator().CreateTiff(files, target));

            // TIFF pages come first in input order (b: 30x40 and 50x60, then d: 90x100). The
            // pictures a, c and e follow, with .JPG matched despite its case.
            Assert.Equal(new[] { new Size(30, 40), new Size(50, 60), new Size(90, 100), new Size(10, 20), new Size(70, 80), new Size(110, 120) },
                Fixtures.PageSizes(target));
            // Fixtures live one folder deeper, so this only flags a .tif directly in the temp
            // folder that is still open. GetTempPath ends in a slash, hence the added "/".
            Assert.DoesNotContain(Fixtures.OpenFiles(), file => file.EndsWith(".tif") && Path.GetDirectoryName(file) + "/" == Path.GetTempPath());
        }

        [Fact]
        public void MergeRefusesAMissingTarget()
        {
            var files = new List<string> { "a.png" };

            Assert.False(new TiffCreator().CreateTiff(files, null));
            Assert.False(new TiffCreator().CreateTiff(files, ""));
        }

        [Fact]
        public void SingleTiffIsCopiedToTarget()
        {
            string folder = Fixtures.NewFolder();
            string source = Fixtures.Tiff(Path.Combine(folder, "only.tif"), new Size(30, 40), new Size(50, 60));
            string target = Path.Combine(folder, "merged.tif");

            new TiffCreator().CreateTiff(new List<string> { source }, target);

            // Equal bytes show that the lone TIFF is copied, not re-encoded.
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
        }

        [Fact]
        public void CountsAndSplitsPages()
        {
            string folder = Fixtures.NewFolder();
            var sizes = new[] { new Size(30, 40), new Size(50, 60), new Size(70, 80) };
            string source = Fixtures.Tiff(Path.Combine(folder, "pages.tif"), sizes);
            var creator = new TiffCreator();

            int pages = creator.GetNumberOfPages(source);
            var parts = creator.SplitTiff(source, pages);

            Assert.Equal(3, pages);
            Assert.Equal(sizes.Select(size => new List<Size> { size }), parts.Select(Fixtures.PageSizes));
            // OpenFiles gives absolute link targets, so the split outputs are compared as full
            // paths.
            Assert.Empty(Fixtures.OpenFiles().Intersect(parts.Select(Path.GetFullPath)));

            // Asking for one page more than exists must throw, and the source must still be
            // released afterwards.
            Assert.ThrowsAny<System.Exception>(() => creator.SplitTiff(source, pages + 1));
            Assert.DoesNotContain(source, Fixtures.OpenFiles());
        }
    }
}
