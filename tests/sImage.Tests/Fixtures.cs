/*
 * Builds test inputs and inspects outputs with System.Drawing. Tests call NewFolder first and
 * create every fixture inside it. Picture and Tiff save bitmaps from Draw as single pictures or as
 * multi-page TIFFs. After the code under test runs, PageSizes reads back each page's size and
 * OpenFiles shows whether any file handle was left open.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace sImage.Tests
{
    // Fixtures drawn at test time in a new temp folder.
    internal static class Fixtures
    {
        public static string NewFolder()
        {
            // Each call makes its own random folder, so files from one test never collide with
            // another's.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Picture(string path, int width, int height, ImageFormat format)
        {
            using (var bitmap = Draw(width, height))
                bitmap.Save(path, format);
            return path;
        }

        // A TIFF with a page of each given size, written page by page as GDI+ does.
        public static string Tiff(string path, params Size[] pages)
        {
            // First throws if no encoder with the TIFF MIME type is installed.
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/tiff");
            var parameters = new EncoderParameters(1);
            // At least one size is needed, since bitmaps[0] carries the whole file.
            var bitmaps = pages.Select(page => Draw(page.Width, page.Height)).ToList();
            // The flags must run in this order: MultiFrame starts the file with page 0,
            // FrameDimensionPage appends one page per SaveAdd, and Flush closes the file. With
            // sizes 30x40 and 50x60 that is one Save and one page SaveAdd, giving two pages.
            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
            bitmaps[0].Save(path, codec, parameters);
            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
            foreach (var bitmap in bitmaps.Skip(1))
                bitmaps[0].SaveAdd(bitmap, parameters);
            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
            bitmaps[0].SaveAdd(parameters);
            // The bitmaps are disposed only after Flush, because bitmaps[0] holds the open encoder
            // until then.
            bitmaps.ForEach(bitmap => bitmap.Dispose());
            return path;
        }

        public static List<Size> PageSizes(string path)
        {
            var sizes = new List<Size>();
            // The using block releases the file, so it does not show up later in OpenFiles.
            using (var image = Image.FromFile(path))
            {
                // SelectActiveFrame changes image.Size to that page's size, so sizes come out in
                // page order.
                for (int page = 0; page < image.GetFrameCount(FrameDimension.Page); page++)
                {
                    image.SelectActiveFrame(FrameDimension.Page, page);
                    sizes.Add(image.Size);
                }
            }
            return sizes;
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        // The files that this process holds open, read from /proc/self/fd (Linux).
        public static List<string> OpenFiles()
        {
            var files = new List<string>();
            foreach (string fd in Directory.GetFiles("/proc/self/fd"))
            {
                var buffer = new byte[4096];
                // readlink returns the byte count without a trailing NUL, or -1 on failure, and
                // such entries are skipped. A target longer than 4096 bytes comes back cut short.
                int length = readlink(fd, buffer, buffer.Length);
                if (length > 0)
                    files.Add(System.Text.Encoding.UTF8.GetString(buffer, 0, length));
            }
            return files;
        }

        private static Bitmap Draw(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.FillRectangle(Brushes.SteelBlue, 0, 0, width / 2, height);
            return bitmap;
        }
    }
}
