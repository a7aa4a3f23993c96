/*
 * Builds one multipage TIFF from a mix of JPEG, PNG, BMP and TIFF files, and splits a TIFF into
 * single-page temporary files. CreateTiff sorts its inputs by extension, turns the raster images
 * into one temporary TIFF and merges several TIFFs into another. When both exist it merges those
 * two, then copies the result to the requested path and deletes its temporaries. Merging runs
 * through shared fields: _selectedPages feeds the Pages index list, _frameDimension picks frames,
 * and _document, _newdocument, _encoderParams and _randomFileName hold the open output between
 * AddPage calls. _codecInfo must be set by CreateTiff or SplitTiff before any save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;

namespace sImage.Save
{
    public class TiffCreator
    {
        #region members

        /// <summary>
        /// Passed as the Encoder.Quality parameter whenever a new multipage TIFF is started.
        /// </summary>
        private long ENCODING_SCHEME=4;
        private const string TIFF_CODEC = "image/tiff";
        private Image _document = null;    
        private EncoderParameters _encoderParams;
        private FrameDimension _frameDimension;
        private ImageCodecInfo _codecInfo;
        /// <summary>
        /// Page selection text such as 1-3 or 1-3,5, read through Pages; merging and splitting set
        /// it to 1-n so that every page is taken.
        /// </summary>
        private string _selectedPages = string.Empty;
        private string _mergedFileName = string.Empty;
        /// <summary>
        /// Stays true until the first page of the current merge has been saved, and decides whether
        /// AddPage creates the file or appends to it.
        /// </summary>
        private bool _newdocument = true;
        private string _randomFileName = string.Empty;

        #endregion

        #region methods

        /// <summary>
        /// Returns false only when no output path is given; otherwise it returns true, even when no
        /// input had a supported extension and nothing was written.
        /// </summary>
        public bool CreateTiff(List<string> fileNames, string mergeFileName)
        {
            if (mergeFileName == null || mergeFileName.Length == 0)
                return false;
            _mergedFileName = mergeFileName;

            _codecInfo = GetCodecInfo(TIFF_CODEC);

            List<string> pngBmpJpgFiles = new List<string>();
            List<string> tiffFiles = new List<string>();

            //Set list wrt file extension
            SetListWrtFileExtension(fileNames, pngBmpJpgFiles, tiffFiles);

            //Create the desired tiff file based on file type
            CreateTiffBasedOnFileTypes(pngBmpJpgFiles, tiffFiles);

            return true;
        }

        /// <summary>
        /// Counts frames along the first frame dimension, and sets _frameDimension as a side
        /// effect. FileShare.ReadWrite lets a file that another stream holds open still be read.
        /// </summary>
        public int GetNumberOfPages(string filePath)
        {
            int pageCount = 0;

            using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (Image tif = Image.FromStream(fs))
                {
                    _frameDimension = GetFrameDimension(tif);
                    pageCount = GetPageCount(tif);
                }
            }

            return pageCount;
        }

        //return total number of files have been created due to splitting
        public List<string> SplitTiff(string filePath, int noOfPages)
        {
            // Setting the selection to 1-noOfPages makes Pages yield 0 to noOfPages-1, and each of
            // these is selected with SelectActiveFrame. noOfPages must therefore not exceed the
            // file's frame count.
            _codecInfo = GetCodecInfo(TIFF_CODEC);

            _selectedPages = "1-" + noOfPages;
            
            List<string> splittedFileNames = new List<string>();

            // Each page is saved as its own file: Save with MultiFrame starts the file, and the
            // SaveAdd with Flush right after it closes the file. Every output therefore holds one
            // page at the quality value above.
            EncoderParameters encoderParams = new EncoderParameters(2);
            encoderParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
            encoderParams.Param[1] = new EncoderParameter(Encoder.Quality, ENCODING_SCHEME);
            EncoderParameters flushParams = new EncoderParameters(1);
            flushParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);

            using (FileStream fsSource = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Image image = Image.FromStream(fsSource))
            {
                FrameDimension frameDimension = new FrameDimension(image.FrameDimensionsList[0]);

                for (int i = 0; i < this.Pages.Length; i++)
                {
                    if (this.Pages.Length >= i + 1)
                    {
                        image.SelectActiveFrame(frameDimension, this.Pages[i]);
                        string splittedFileName = GetRandomTiffFileName();
                        splittedFileNames.Add(splittedFileName);
                        image.Save(splittedFileName, _codecInfo, encoderParams);
                        image.SaveAdd(flushParams);
                    }
                }
            }

            return splittedFileNames;
        }


        /// <summary>
        /// Output pages come in this order: TIFF pages first, then the converted images. A single
        /// TIFF input is used in place rather than merged into a temp file, and the result reaches
        /// _mergedFileName through a copy that overwrites it.
        /// </summary>
        private void CreateTiffBasedOnFileTypes(List<string> pngBmpJpgFiles, List<string> tiffFiles)
        {
            string pngBmpJpgRandomFileName = string.Empty;
            string tiffRandomFileName = string.Empty;

            if (pngBmpJpgFiles.Count > 0)
            {
                pngBmpJpgRandomFileName = GetRandomTiffFileName();
                ConvertPngBmpJpgToTiff(pngBmpJpgFiles.ToArray(), pngBmpJpgRandomFileName);
            }

            if (tiffFiles.Count > 0)
            {
                if (tiffFiles.Count == 1)
                {
                    tiffRandomFileName = tiffFiles[0];
                }
                else
                {
                    tiffRandomFileName = GetRandomTiffFileName();
                    MergeTiffToTiff(tiffFiles, tiffRandomFileName);
                }
            }

            if (pngBmpJpgFiles.Count == 0 && tiffFiles.Count == 1)
            {
                CopyRandomFileToActualPath(tiffRandomFileName);
            }

            // When both kinds are present, the two intermediates are merged into a third temp
            // file, which is copied to the target and then deleted here.
            if (pngBmpJpgRandomFileName.Length > 0 && tiffRandomFileName.Length > 0)
            {
                List<string> tiffRandomFiles = new List<string>();
                tiffRandomFiles.Add(tiffRandomFileName);
                tiffRandomFiles.Add(pngBmpJpgRandomFileName);

                var mergeRandomFileName = GetRandomTiffFileName();

                MergeTiffToTiff(tiffRandomFiles, mergeRandomFileName);

                CopyRandomFileToActualPath(mergeRandomFileName);
                File.Delete(mergeRandomFileName);
            }
            else if (pngBmpJpgRandomFileName.Length > 0)
            {
                CopyRandomFileToActualPath(pngBmpJpgRandomFileName);
            }
            else if (tiffRandomFileName.Length > 0)
            {
                CopyRandomFileToActualPath(tiffRandomFileName);
            }

            // The temp files go; a single TIFF is the caller's own file.
            if (pngBmpJpgRandomFileName.Length > 0)
                File.Delete(pngBmpJpgRandomFileName);
            if (tiffFiles.Count > 1)
                File.Delete(tiffRandomFileName);
        }
        /// <summary>
        /// Extensions are compared in lower case, so .JPG and .Tif match too. Files with any other
        /// extension go into neither list and are ignored.
        /// </summary>
        private void SetListWrtFileExtension(List<string> fileNames, List<string> pngBmpJpgFiles, List<string> tiffFiles)
        {
            foreach (string fileName in fileNames)
            {
                string extn = Path.GetExtension(fileName);
                extn = extn.ToLower();

                if (extn == ".jpg" || extn == ".jpeg" || extn == ".png" || extn == ".bmp")
                {
                    pngBmpJpgFiles.Add(fileName);
                }
                if (extn == ".tiff" || extn == ".tif")
                {
                    tiffFiles.Add(fileName);
                }
            }
        }
        /// <summary>
        /// Writes each given image as one page of a new TIFF. The first is saved with MultiFrame to
        /// open the file, later ones are appended with FrameDimensionPage, and after the last a
        /// Flush closes the file. With one input, index 0 is both first and last, so the flush
        /// follows Save straight away. The first image stays alive as the document across the loop
        /// and is disposed in the finally block.
        /// </summary>
        private bool ConvertPngBmpJpgToTiff(string[] fileNames, string randTiffFileName)
        {
            EncoderParameters encoderParams = new EncoderParameters(1);

            _randomFileName = randTiffFileName;

            Image document = null;

            try
            {
                for (int index = 0; index < fileNames.Length; index++)
                {
                    if (index == 0)
                    {
                        using (FileStream fs = File.Open(fileNames[index], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            document = Image.FromStream(fs);

                            encoderParams.Param[0] = new EncoderParameter(Encoder.SaveFlag,
                                (long)EncoderValue.MultiFrame);
                            document.Save(_randomFileName, _codecInfo, encoderParams);
                        }
                    }
                    else
                    {
                        using (FileStream fs = File.Open(fileNames[index], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (Image tif = Image.FromStream(fs))
                            {
                                encoderParams.Param[0] = new EncoderParameter(Encoder.SaveFlag,
                                    (long)EncoderValue.FrameDimensionPage);
                                document.SaveAdd(tif, encoderParams);
                            }
                        }
                    }

                    if (index == fileNames.Length - 1)
                    {
                        encoderParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
                        document.SaveAdd(encoderParams);
                    }
                }
            }
            finally
            {
                if (document != null)
                {
                    document.Dispose();
                    document = null;
                }
            }
            return true;
        }
        /// <summary>
        /// All source files are appended into one output file, which is flushed and closed at the
        /// end. Resetting _newdocument makes the first page start a new file.
        /// </summary>
        private bool MergeTiffToTiff(List<string> sourceFiles, string randTiffFileName)
        {
            _randomFileName = randTiffFileName;
            _newdocument = true;

            foreach (string file in sourceFiles)
            {
                using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The image that became _document is not disposed here, because it must
                    // stay alive for the later SaveAdd calls.
                    Image tif = Image.FromStream(fs);
                    // Reading the page count and setting the selection to 1-n makes AddPages take
                    // every page of this source, in file order.
                    _frameDimension = GetFrameDimension(tif);
                    int pgCount = GetPageCount(tif);
                    SetSelectedPages(pgCount);
                    AddDocument(tif);
                    if (tif != _document)
                        tif.Dispose();
                }
            }

            // _document stays null when no page was added, and then nothing is flushed. Otherwise
            // the Flush reuses _encoderParams, whose quality entry is still set, and closes the
            // file before _document is released.
            if (_document != null)
            {
                _encoderParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
                _document.SaveAdd(_encoderParams);
                _document.Dispose();
                _document = null;
            }

            return true;
        }
        /// <summary>
        /// Overwrites the target path. When the temp file is missing, nothing is copied and no
        /// error is raised.
        /// </summary>
        private void CopyRandomFileToActualPath(string randomfileName)
        {
            if (File.Exists(randomfileName))
                File.Copy(randomfileName, this._mergedFileName, true);
        }
        /// <summary>
        /// Each call returns a fresh random name in the user's temp folder, ending in .tif.
        /// </summary>
        private string GetRandomTiffFileName()
        {
            return Path.GetTempPath() +
                   Path.DirectorySeparatorChar +
                   Path.GetRandomFileName() + ".tif";
        }      
        /// <summary>
        /// With 1-n, Pages yields the page indices 0 to n-1.
        /// </summary>
        private void SetSelectedPages(int numberOfPages)
        {
            _selectedPages = "1-" + numberOfPages;
        }
        private int GetPageCount(Image tiff)
        {
            return tiff.GetFrameCount(_frameDimension);
        }
        private FrameDimension GetFrameDimension(Image tiff)
        {
            return new FrameDimension(tiff.FrameDimensionsList[0]);
        }
        private void AddDocument(Image tiff)
        {
            if (_selectedPages != null)
            {
                AddPages(tiff);
            }
        }
        /// <summary>
        /// Pages is re-parsed on every check. With the 1-n selection Pages[index] equals index, so
        /// frames are appended in file order; frames beyond the selection length are skipped.
        /// </summary>
        private void AddPages(Image image)
        {
            for (int index = 0; index < image.GetFrameCount(_frameDimension); index++)
            {
                if (this.Pages.Length >= index + 1)
                {
                    image.SelectActiveFrame(_frameDimension, this.Pages[index]);
                    AddPage(image);
                }
            }
        }
        /// <summary>
        /// The first page of a merge becomes _document and creates the file with MultiFrame. The
        /// SaveFlag is then switched to FrameDimensionPage so that each later page is appended.
        /// Later calls rely on the _document and _encoderParams left by that first call.
        /// </summary>
        private void AddPage(Image image)
        {
            if (_newdocument)
            {
                SetEncodeParamsForNewTiff();
                _document = image;
                _document.Save(this._randomFileName, this._codecInfo, this._encoderParams);
                _encoderParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                _newdocument = false;
            }
            else
            {
                _document.SaveAdd(image, _encoderParams);
            }
        }
        /// <summary>
        /// Param[1] carries the quality value and stays in place when AddPage later replaces
        /// Param[0].
        /// </summary>
        private void SetEncodeParamsForNewTiff()
        {
            _encoderParams = new EncoderParameters(2);
            _encoderParams.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
            _encoderParams.Param[1] = new EncoderParameter(Encoder.Quality, ENCODING_SCHEME);
        }

        #endregion

        #region properties

        /// <summary>
        /// Turns the selection text into zero-based page indices. Segments are split on comma,
        /// space or semicolon; a range such as 1-3 adds 0, 1 and 2, and a single number n greater
        /// than 0 adds n-1, so 1-3,5 gives [0,1,2,4]. A reversed range such as 5-2 returns just [0]
        /// and drops anything gathered so far, while empty or non-numeric segments add nothing.
        /// </summary>
        private int[] Pages
        {
            get
            {
                ArrayList pages = new ArrayList();
                string[] pageSegs = this._selectedPages.Split(new char[] { ',', ' ', ';'});

                foreach (string seg in pageSegs)
                {
                    if (Regex.IsMatch(seg, @"\d+-\d+"))
                    {
                        int start = int.Parse(seg.Split(new char[] { '-' })[0]);
                        int end = int.Parse(seg.Split(new char[] { '-' })[1]);

                        if (start > end)
                            return new int[] { 0 };

                        while (start <= end)
                        {
                            pages.Add(start - 1);
                            start++;
                        }
                    }
                    else
                    {
                        int result = 0;
                        int.TryParse(seg, out result);
                        if(result>0)
                        pages.Add(int.Parse(seg) - 1);
                    }
                }

                return pages.ToArray(typeof(int)) as int[];
            }
        }

        #endregion

        #region codec

        /// <summary>
        /// Linear search of the installed GDI+ encoders by MIME type; returns null when none
        /// matches.
        /// </summary>
        private ImageCodecInfo GetCodecInfo(string codec)
        {
            ImageCodecInfo info = null;
            foreach (ImageCodecInfo ici in ImageCodecInfo.GetImageEncoders())
            {
                if (ici.MimeType == codec)
                {
                    info = ici;
                    break;
                }
            }
            return info;
        }

        #endregion
    }
}
