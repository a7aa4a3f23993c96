/*
 * Makes 75-pixel-wide JPEG thumbnails for documents under a root folder and maps a thumbnail path
 * back to its source file. CreateThumbNailImage first reads the source's pixel size into the two
 * canvas fields, then builds the thumbnail path from them and writes the scaled JPEG there. The
 * thumbnail name encodes the source extension and either the size or, for multi-page PDF and TIFF
 * files, a page count, and getOriginalFileNameFromThumbNail undoes that encoding. The canvas
 * fields are shared state, so the size must be read before a name is built.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;

namespace sImage.Save
{    
        public class ThumbnailCreator

        {
            #region members

            /// <summary>
            /// Pixel size of the last image read by getImageWidthAndHeight; both the thumbnail
            /// height and the size part of thumbnail names come from these fields.
            /// </summary>
            int _canvasHeight;
            int _canvasWidth;

            #endregion

            #region methods

            public void CreateThumbNailImage(string thumbFileName, string sourceFileName,
                                                 string rootEntryPath, string thumbnailRootEntryPath, int numberOfImages)
            {
                // Only paths under the document root are processed, and paths already inside the
                // thumbnail root are skipped so that thumbnails are not made of thumbnails.
                if (thumbFileName.Contains(rootEntryPath) && !thumbFileName.Contains(thumbnailRootEntryPath))
                {
                    // Must run first, because both the file name built below and the decode height
                    // use the canvas size this call stores.
                    getImageWidthAndHeight(sourceFileName);

                    string thumbnailFileName = CreateThumbNailFileName(thumbFileName, numberOfImages);

                    //Delete the file if it already exist.
                    if (File.Exists(thumbnailFileName))
                    {
                        File.Delete(thumbnailFileName);
                    }

                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.DecodePixelWidth = 75;
                    // Keeps the aspect ratio using integer division: an 800x600 source gives
                    // 600*75/800 = 56 pixels high.
                    bitmapImage.DecodePixelHeight = (_canvasHeight * 75) / _canvasWidth;
                    bitmapImage.UriSource = new Uri(sourceFileName);
                    bitmapImage.EndInit();

                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();

                    encoder.Frames.Add(BitmapFrame.Create(bitmapImage));

                    // The encoder writes its single JPEG frame into the newly created file.
                    using (FileStream stream = File.Create(thumbnailFileName))
                    {
                        encoder.Save(stream);
                    }
                }
            }

            public void getImageWidthAndHeight(string filename)
            {
                //Read the file in.
                using (FileStream imageStream = File.OpenRead(filename))
                {
                    //Create an image from the stream.
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = imageStream;
                    bitmapImage.EndInit();
                    _canvasWidth = bitmapImage.PixelWidth;
                    _canvasHeight = bitmapImage.PixelHeight;
                }
            }

            /// <summary>
            /// Turns a document path into its thumbnail path by renaming the sImage Docs part to
            /// sImage Docs Thumbnail and replacing the extension with a suffix. For example, with a
            /// stored size of 800x600, ...\sImage Docs\a\scan.png becomes ...\sImage Docs
            /// Thumbnail\a\scan_800%600_png_small.jpeg. The name must contain a dot, since the text
            /// after the last dot is taken as the extension.
            /// </summary>
            public string CreateThumbNailFileName(string originalFileName, int numberOfPages)
            {
                originalFileName = originalFileName.Replace("sImage Docs", "sImage Docs Thumbnail");

                int index = originalFileName.LastIndexOf(".");
                var sb = new StringBuilder(originalFileName.Substring(0, index));
                int pageCount;

                switch (originalFileName.Substring(index + 1, originalFileName.Length - (index + 1)).ToLower())
                {
                    // PDFs get the _snd$PDF2JPEG marker. A multi-page PDF stores the caller's page
                    // count instead of the size, e.g.
                    // report_snd$PDF2JPEG_snd$MultiPDF2JPEG%3_pdf_small.jpeg.
                    case "pdf":
                        if (numberOfPages == 1)
                        {
                            sb.Append("_snd$PDF2JPEG");
                            sb.Append("_");
                            sb.Append(_canvasWidth);
                            sb.Append("%");
                            sb.Append(_canvasHeight);
                            sb.Append("_");
                            sb.Append(originalFileName.Substring(index + 1, originalFileName.Length - (index + 1)));
                            sb.Append("_small.jpeg");
                        }
                        else
                        {
                            sb.Append("_snd$PDF2JPEG");
                            sb.Append("_snd$MultiPDF2JPEG");
                            sb.Append("%");
                            sb.Append(numberOfPages);
                            sb.Append("_");
                            sb.Append(originalFileName.Substring(index + 1, originalFileName.Length - (index + 1)));
                            sb.Append("_small.jpeg");
                        }
                        break;
                    case "tif":
                    case "tiff":
                        // The page count is read from the TIFF itself, so the source file must
                        // exist; a single-page TIFF gets the same size-based name as other images.
                        pageCount = GetTiffPageCount(originalFileName);
                        if (pageCount == 1)
                        {
                            sb.Append("_");
                            sb.Append(_canvasWidth);
                            sb.Append("%");
                            sb.Append(_canvasHeight);
                            sb.Append("_");
                            sb.Append(originalFileName.Substring(index + 1, originalFileName.Length - (index + 1)));
                            sb.Append("_small.jpeg");
                        }
                        else
                        {
                            sb.Append("_snd$MultiTIFF2JPEG");
                            sb.Append("%");
                            sb.Append(pageCount);
                            sb.Append("_");
                            sb.Append(originalFileName.Substring(index + 1, originalFileName.Length - (index + 1)));
                            sb.Append("_small.jpeg");
                        }
                        break;
                    default:
                        sb.Append("_");
                        sb.Append(_canvasWidth);
                        sb.Append("%");
                        sb.Append(_canvasHeight);
                        sb.Append("_");
                        sb.Append(originalFileName.Substring(index + 1, originalFileName.Length - (index + 1)));
                        sb.Append("_small.jpeg");
                        break;
                }

                return sb.ToString();
            }

            /// <summary>
            /// Undoes the thumbnail folder rename so that the source TIFF, not the thumbnail, is
            /// opened, then counts frames along its first frame dimension.
            /// </summary>
            private int GetTiffPageCount(string imgPath)
            {
                imgPath = imgPath.Replace("sImage Docs Thumbnail", "sImage Docs");
                int pageCount = 0;

                using (FileStream fs = File.Open(imgPath, FileMode.Open, FileAccess.Read))
                {
                    using (Image tif = Image.FromStream(fs))
                    {
                        FrameDimension frameDimension = new FrameDimension(tif.FrameDimensionsList[0]);
                        pageCount = tif.GetFrameCount(frameDimension);
                    }
                }

                return pageCount;
            }

            /// <summary>
            /// Reverses CreateThumbNailFileName by cutting fields off the end of the name. For
            /// ...\sImage Docs Thumbnail\a\scan_800%600_png_small.jpeg, stripping _small.jpeg
            /// leaves scan_800%600_png. The last segment gives the extension png, dropping one more
            /// segment leaves scan, and the result is ...\sImage Docs\a\scan.png.
            /// </summary>
            public string getOriginalFileNameFromThumbNail(string fullname)
            {
                string originalFileName = "";

                try
                {
                    fullname = fullname.Replace("sImage Docs Thumbnail", "sImage Docs");

                    string extension;
                    int i;

                    // A name without _small.jpeg makes LastIndexOf return -1 and Substring throw;
                    // the empty catch then returns the empty string.
                    var strippedName = fullname.Substring(0, fullname.LastIndexOf("_small.jpeg"));
                    i = strippedName.LastIndexOf("_");

                    extension = strippedName.Substring(i + 1, strippedName.Length - (i + 1));

                    strippedName = strippedName.Substring(0, i);
                    // Drops the last "_" segment, i.e. the size or page-count field. For a PDF,
                    // the marker remains here and is stripped below.
                    strippedName = strippedName.Substring(0, strippedName.LastIndexOf("_"));

                    originalFileName = string.Format("{0}.{1}", strippedName, extension);

                    // A PDF's source name lacks the PDF marker.
                    originalFileName = originalFileName.Contains("_snd$PDF2JPEG")
                                                  ? getOriginalPDFName(originalFileName)
                                                  : originalFileName;
                    // An empty string is returned when the derived source file does not exist, the
                    // same as when parsing fails.
                    if (!File.Exists(originalFileName))
                    {
                        originalFileName = string.Empty;
                    }
                }
                catch
                {
                }

                return originalFileName;
            }

            private string getOriginalPDFName(string FilePath)
            {
                string name = FilePath.Replace("_snd$PDF2JPEG", string.Empty);
                return name;
            }

            private string getOriginalMultiTIFFName(string FilePath)
            {
                string name = FilePath.Replace("_snd$MultiTIFF2JPEG", string.Empty);
                return name;
            }

            #endregion 
        }
    }
