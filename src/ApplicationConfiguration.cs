/*
 * Turns on visual styles, GDI text rendering and system-aware DPI scaling before the first form is
 * created.
 */
namespace Jumurdzsakgyurujetelepito2;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
