using System;
using System.Linq;
using sImage.Save;

namespace sImage.Example
{
    // Merges the files named after the first argument into the TIFF that it names, then prints
    // that TIFF's page count and the one-page files that SplitTiff makes of it.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var creator = new TiffCreator();
            creator.CreateTiff(args.Skip(1).ToList(), args[0]);

            int pages = creator.GetNumberOfPages(args[0]);
            Console.WriteLine("{0}: {1} pages", args[0], pages);
            foreach (string page in creator.SplitTiff(args[0], pages))
                Console.WriteLine(page);
        }
    }
}
