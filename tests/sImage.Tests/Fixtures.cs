using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace sImage.Tests
{
    // Fixtures drawn at test time in a new temp folder.
    internal static class Fixtures
    {
        public static string NewFolder()
        {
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
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/tiff");
            var parameters = new EncoderParameters(1);
            var bitmaps = pages.Select(page => Draw(page.Width, page.Height)).ToList();
            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
            bitmaps[0].Save(path, codec, parameters);
            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
            foreach (var bitmap in bitmaps.Skip(1))
                bitmaps[0].SaveAdd(bitmap, parameters);
            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
            bitmaps[0].SaveAdd(parameters);
            bitmaps.ForEach(bitmap => bitmap.Dispose());
            return path;
        }

        public static List<Size> PageSizes(string path)
        {
            var sizes = new List<Size>();
            using (var image = Image.FromFile(path))
            {
                for (int page = 0; page < image.GetFrameCount(FrameDimension.Page); page++)
                {
                    image.SelectActiveFrame(FrameDimension.Page, page);
                    sizes.Add(image.Size);
                }
            }
            return sizes;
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
