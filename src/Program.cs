namespace Jumurdzsakgyurujetelepito2;

static class Program
{
    /// <summary>
    ///  The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // Visual styles and DPI mode are set before the first window exists.
        ApplicationConfiguration.Initialize();
        Application.Run(new Form1());
    }
}
