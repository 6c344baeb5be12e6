// Stand-in for the members of the newer .NET that the installer was written for and that
// .NET Framework 4.8 under Mono lacks; compiled into the installer by its build file.
using System.Net.Http;

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        SystemAware
    }
}

namespace Jumurdzsakgyurujetelepito2
{
    static class NewerFramework
    {
        extension(Application)
        {
            // Mono has no DPI mode to set: nothing is set, and false says so.
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }

        extension(Path)
        {
            public static bool EndsInDirectorySeparator(string path) =>
                !string.IsNullOrEmpty(path) && (path[path.Length - 1] == Path.DirectorySeparatorChar || path[path.Length - 1] == Path.AltDirectorySeparatorChar);
        }

        public static async Task CopyToAsync(this HttpContent content, Stream stream, CancellationToken cancellationToken)
        {
            using (Stream source = await content.ReadAsStreamAsync())
            {
                await source.CopyToAsync(stream, 81920, cancellationToken);
            }
        }
    }
}
