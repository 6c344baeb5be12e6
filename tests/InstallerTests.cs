/*
 * Drives the installer's window through its steps by pressing its buttons, while a local Python
 * HTTP server serves the list and files it downloads. The server fixture is made once and shared
 * by every test in the class. xUnit builds the test class anew for each test, so each test gets
 * its own Form1 and its own temp folder. Serve rewrites what is served, CheckPlace walks the form
 * to step 2, and WaitFor and PressAndCloseBox keep pumping messages so that async handlers and
 * message boxes can finish.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Jumurdzsakgyurujetelepito2;
using Xunit;

// The stand-in download server: Python's own http.server on 127.0.0.1, serving a folder that
// the tests write, with the list's setting pointed at it before any Form1 is made.
public sealed class StandInServer : IDisposable
{
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly Process process;

    public StandInServer()
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once so that the
        // Python server can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        process = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {port} --directory {Folder}") { UseShellExecute = false, RedirectStandardError = true });
        // Reads the server's error output as it arrives, so that its request log can't fill the
        // pipe and stall the server.
        process.BeginErrorReadLine();
        // Connects until the server answers. Up to 100 failures are waited out at 100 ms each,
        // about ten seconds; after that the SocketException is no longer caught and fails the
        // fixture.
        for (int tries = 0; ; tries++)
        {
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
        Jumurdzsakgyurujetelepito2.Properties.Settings.Default["JsonUrl"] = $"http://127.0.0.1:{port}/JumurdzsakGyuruje/files.json";
        ApplicationConfiguration.Initialize();
    }

    public void Dispose()
    {
        // Stops the server before its folder is removed.
        process.Kill();
        Directory.Delete(Folder, true);
    }
}

public sealed class InstallerTests : IClassFixture<StandInServer>, IDisposable
{
    readonly StandInServer server;
    /// <summary>
    /// Not created here: the form makes installPath when step 2 runs, so Dispose deletes temp only
    /// if it exists.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string installPath;
    readonly Form1 form = new Form1();

    public InstallerTests(StandInServer server)
    {
        this.server = server;
        installPath = Path.Combine(temp, "inst");
        // Shown so that Visible reads true on the controls the form displays; a child of a hidden
        // form reads false.
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
    }

    /// <summary>
    /// Looks only among the form's direct controls, by name.
    /// </summary>
    Control Find(string name) => form.Controls[name];

    void Press(string button) => ((Button)Find(button)).PerformClick();

    // Pumps messages, so that the async click handler goes on, until the condition holds.
    static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        // Gives up after 20 seconds, so the final check fails the test rather than hanging it.
        while (!condition() && clock.Elapsed.TotalSeconds < 20)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    // Presses a button whose click opens a message box, closes the box and gives its caption.
    string PressAndCloseBox(string button)
    {
        string caption = null;
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // The tick runs on the UI thread, either inside the box's modal loop or in WaitFor's
            // DoEvents if the box opens after an await. It closes every open form except the main
            // one and keeps the last caption it saw.
            timer.Tick += (sender, e) =>
            {
                // ToArray copies the forms first, since closing a form removes it from OpenForms
                // while the loop runs.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                {
                    caption = box.Text;
                    box.Close();
                }
            };
            timer.Start();
            Press(button);
            WaitFor(() => caption != null);
        }
        return caption;
    }

    // Writes the list and the files that the stand-in serves; each file holds its own name.
    void Serve(string list, params string[] files)
    {
        // The list goes to JumurdzsakGyuruje/files.json, the path the JsonUrl setting names. File
        // paths are relative to the server's root, and each file's text is its own path, so a test
        // can tell which file landed where.
        string listFolder = Directory.CreateDirectory(Path.Combine(server.Folder, "JumurdzsakGyuruje")).FullName;
        File.WriteAllText(Path.Combine(listFolder, "files.json"), list);
        foreach (string file in files)
        {
            string path = Path.Combine(server.Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file);
        }
    }

    void CheckPlace(string typed)
    {
        Press("btnNext");
        Find("txtPath").Text = typed;
        Press("btnNext");
    }

    [Fact]
    public void StartShowsTheTitleAndTheWelcomeLine()
    {
        Assert.Equal("Jumurdzsák Gyűrű Telepítő", form.Text);
        Assert.Equal("Üdvözöljük a Jumurdzsák Gyűrűje játék telepítőben!", Find("lblTitle").Text);
        Assert.True(Find("btnNext").Visible);
    }

    [Fact]
    public void Step1ShowsThePathBoxBrowseAndTheSpaceLine()
    {
        Press("btnNext");
        Assert.Equal("1. lépés: Telepítés helyének kiválasztása", Find("lblTitle").Text);
        Assert.True(Find("txtPath").Visible);
        Assert.Equal(@"C:\Program Files\JumurdzsakGyuruje", Find("txtPath").Text);
        Assert.True(Find("btnBrowse").Visible);
        Assert.True(Find("lblSpace").Visible);
    }

    [Fact]
    public void Step2CreatesTheTypedFolder()
    {
        CheckPlace(installPath);
        Assert.True(Directory.Exists(installPath));
        Assert.Equal("2. lépés: Ellenőrzés", Find("lblTitle").Text);
        Assert.Contains(installPath, Find("lblStatus").Text);
        Assert.False(Find("txtPath").Visible);
    }

    [Fact]
    public void Step2WithAnEmptyBoxShowsTheErrorAndStays()
    {
        Press("btnNext");
        Find("txtPath").Text = "";
        Assert.Equal("Hiba", PressAndCloseBox("btnNext"));
        Assert.Equal("1. lépés: Telepítés helyének kiválasztása", Find("lblTitle").Text);
        Assert.True(Find("txtPath").Visible);
    }

    [Fact]
    public void DownloadWritesTheListedFilesInsideTheFolderOnly()
    {
        // Entries resolve from the list's folder. sub/a.txt is inside it, while ../outside.txt and
        // ../instX/b.txt point beside the install folder, the second into a sibling whose name
        // also starts with inst.
        Serve("[\"sub/a.txt\", \"../outside.txt\", \"../instX/b.txt\"]",
            "JumurdzsakGyuruje/sub/a.txt", "outside.txt", "instX/b.txt");
        // The trailing separator takes the other branch of the inside-the-folder test.
        CheckPlace(installPath + Path.DirectorySeparatorChar);
        Press("btnNext");
        WaitFor(() => Find("lblTitle").Text == "4. lépés: Telepítés befejezve!");
        Assert.Equal("JumurdzsakGyuruje/sub/a.txt", File.ReadAllText(Path.Combine(installPath, "sub", "a.txt")));
        // Only the install folder may appear in temp, so neither the file above it nor the sibling
        // folder was written.
        Assert.Equal(new[] { installPath }, Directory.GetFileSystemEntries(temp));
        var bar = (ProgressBar)Find("progressBar");
        // The maximum counts all three entries, and the bar ends full with the two skipped ones
        // included.
        Assert.Equal(3, bar.Maximum);
        Assert.Equal(bar.Maximum, bar.Value);
    }

    [Fact]
    public void AFailedFileOrListShowsTheErrorAndStaysOnStep3()
    {
        Serve("[\"missing.txt\", \"a.txt\"]", "JumurdzsakGyuruje/a.txt");
        CheckPlace(installPath);
        Assert.Equal("Hiba", PressAndCloseBox("btnNext"));
        Assert.Equal("3. lépés: Telepítés folyamatban...", Find("lblTitle").Text);
        // a.txt comes after the missing file in the list and was still written, so one failed file
        // does not stop the rest.
        Assert.True(File.Exists(Path.Combine(installPath, "a.txt")));
        // With the list gone, the download fails at the list itself; the next test's Serve writes
        // the list again.
        File.Delete(Path.Combine(server.Folder, "JumurdzsakGyuruje", "files.json"));
        Assert.Equal("Hiba", PressAndCloseBox("btnNext"));
        Assert.Equal("3. lépés: Telepítés folyamatban...", Find("lblTitle").Text);
    }

    [Fact]
    public void CancelWhileTheListIsFetchedWritesNothingAndNextDownloadsAgain()
    {
        Serve("[\"a.txt\"]", "JumurdzsakGyuruje/a.txt");
        CheckPlace(installPath);
        Press("btnNext");
        // Next is off while the download runs, so no second one starts that the cancel would miss.
        Assert.False(Find("btnNext").Enabled);
        // Cancel is pressed right after Next, with no messages pumped in between, while the list
        // is still being fetched.
        Assert.Equal("Megszakítva", PressAndCloseBox("btnCancel"));
        WaitFor(() => !Find("btnCancel").Visible);
        Assert.Equal("3. lépés: Telepítés folyamatban...", Find("lblTitle").Text);
        Assert.False(Find("progressBar").Visible);
        // Nothing reached the install folder, and pressing Next again starts a fresh download that
        // finishes.
        Assert.Empty(Directory.GetFileSystemEntries(installPath));
        Press("btnNext");
        WaitFor(() => File.Exists(Path.Combine(installPath, "a.txt")));
    }

    [Fact]
    public void NextAfterStep4ShowsTheClosingMessageAndCloses()
    {
        // An empty list leaves nothing to download, so step 4 follows straight after it.
        Serve("[]");
        CheckPlace(installPath);
        Press("btnNext");
        WaitFor(() => Find("lblTitle").Text == "4. lépés: Telepítés befejezve!");
        Assert.Equal("Kész", PressAndCloseBox("btnNext"));
        // Closing the final box lets the form close itself, which IsDisposed confirms.
        Assert.True(form.IsDisposed);
    }
}
