/*
 * Checks that the assembly holding ThumbnailCreator embeds a splash image and the compiled main
 * window. It also checks for non-empty strings for the already-running message and the title.
 */
using System.Collections;
using System.Linq;
using System.Resources;
using sImage.Save;
using Xunit;

namespace sImage.Tests
{
    public class StartTests
    {
        [Fact]
        public void AssemblyHoldsSplashMainWindowAndStrings()
        {
            var assembly = typeof(ThumbnailCreator).Assembly;
            // WPF compiles resources into the sImage.g.resources stream, keyed by lowercase
            // relative paths.
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("sImage.g.resources")))
            {
                var keys = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
                Assert.Contains("images/splash.png", keys);
                Assert.Contains("mainwindow.baml", keys);
            }

            var strings = new ResourceManager("sImage.Properties.Resources", assembly);
            Assert.False(string.IsNullOrEmpty(strings.GetString("sImageInstanceIsAlreadyRunning")));
            Assert.False(string.IsNullOrEmpty(strings.GetString("TitlesImage")));
        }
    }
}
