/*
 * Runs an installer wizard whose controls are built in code and looked up by name on every Next
 * click. A step counter moves from showing the path fields (step 1), to creating the folder (step
 * 2), to a download (step 3) that fetches a JSON list of relative file paths and streams each one
 * into the install folder, and then to a closing click. The step counter, the install path and the
 * cancellation source are form fields shared by the click handlers. Cancel only signals that
 * source, and the download loop notices it between and during transfers. A failed or cancelled
 * download leaves the counter at step 3, so Next starts the download again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Jumurdzsakgyurujetelepito2
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Stays null until the first download starts. Each download attempt gets a new source, and
        /// BtnCancel_Click signals whichever one is current.
        /// </summary>
        private CancellationTokenSource cts;
        const string baseUrl = "https://downloads.example/JumurdzsakGyuruje/";
        /// <summary>
        /// Only BtnNext_Click changes this. It is left unchanged when step 2 cannot create the
        /// folder or step 3 fails or is cancelled.
        /// </summary>
        int currentStep = 1;
        /// <summary>
        /// Empty until a folder is browsed or step 2 copies the text box into it.
        /// </summary>
        string installPath = "";
        /// <summary>
        /// Read once from the application settings when the form is constructed, and used as both
        /// the list address and the base for every file URL.
        /// </summary>
        string jsonUrl = Properties.Settings.Default.JsonUrl;
        public Form1()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it overrides the designer's title and
            // size.
            InitializeInstaller();
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true; // minimalizálható maradjon
        }

        private void Form1_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Every control gets a Name because BtnNext_Click finds them with Controls[name]. If a
        /// name changes, that lookup returns null and the handler throws. At first only the title,
        /// Next and the empty status label are visible.
        /// </summary>
        private void InitializeInstaller()
        {
            this.Text = "Jumurdzsák Gyűrű Telepítő";
            this.Width = 600;
            this.Height = 400;
            Label lblTitle = new Label()
            {
                Name = "lblTitle",
                Text = "Üdvözöljük a Jumurdzsák Gyűrűje játék telepítőben!",
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 50
            };
            this.Controls.Add(lblTitle);

            // This default only takes effect at step 2, when the text box is read, so any text the
            // user typed there wins.
            TextBox txtPath = new TextBox()
            {
                Name = "txtPath",
                Text = @"C:\Program Files\JumurdzsakGyuruje",
                Width = 400,
                Top = 100,
                Left = 100,
                Visible = false
            };
            this.Controls.Add(txtPath);

            Button btnBrowse = new Button()
            {
                Name = "btnBrowse",
                Text = "Tallózás...",
                Top = 130,
                Left = 100,
                Visible = false
            };
            btnBrowse.Click += BtnBrowse_Click;
            this.Controls.Add(btnBrowse);

            Label lblSpace = new Label()
            {
                Name = "lblSpace",
                Text = "Szükséges tárhely: 10GB",
                Top = 160,
                Left = 100,
                AutoSize = true,
                Visible = false
            };
            this.Controls.Add(lblSpace);

            Button btnNext = new Button()
            {
                Name = "btnNext",
                Text = "Következő",
                Width = 100,
                Top = 300,
                Left = 450
            };
            btnNext.Click += BtnNext_Click;
            this.Controls.Add(btnNext);
            Button btnCancel = new Button()
            {
                Name = "btnCancel",
                Text = "Megszakítás",
                Width = 100,
                Top = 300,
                Left = 320,
                Visible = false
            };
            btnCancel.Click += BtnCancel_Click;
            this.Controls.Add(btnCancel);

            ProgressBar progressBar = new ProgressBar()
            {
                Name = "progressBar",
                Width = 500,
                Height = 30,
                Top = 220,
                Left = 50,
                Visible = false
            };
            this.Controls.Add(progressBar);

            Label lblStatus = new Label()
            {
                Name = "lblStatus",
                Text = "",
                Top = 150,
                Left = 50,
                Height = 50,
                Width = 500,
                AutoSize = false
            };
            this.Controls.Add(lblStatus);
        }



        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // The ?. makes Cancel harmless before any download has started. The message appears
            // even when nothing was running. The actual stop surfaces in BtnNext_Click as an
            // OperationCanceledException.
            cts?.Cancel();
            MessageBox.Show("A telepítést megszakítottad.", "Megszakítva");
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // The game folder name is appended to the chosen folder, so picking D:\Games
                    // gives D:\Games\JumurdzsakGyuruje.
                    installPath = Path.Combine(dialog.SelectedPath, "JumurdzsakGyuruje");
                    (Controls["txtPath"] as TextBox).Text = installPath;
                }
            }
        }
        /// <summary>
        /// Each click runs the case that matches currentStep and then advances it. Because the
        /// handler is async, the form stays responsive while step 3 awaits the download.
        /// </summary>
        private async void BtnNext_Click(object sender, EventArgs e)
        {
            Label lblTitle = Controls["lblTitle"] as Label;
            TextBox txtPath = Controls["txtPath"] as TextBox;
            Button btnBrowse = Controls["btnBrowse"] as Button;
            Button btnCancel = Controls["btnCancel"] as Button;
            Label lblSpace = Controls["lblSpace"] as Label;
            ProgressBar progressBar = Controls["progressBar"] as ProgressBar;
            Label lblStatus = Controls["lblStatus"] as Label;
            Button btnNext = Controls["btnNext"] as Button;

            switch (currentStep)
            {
                case 1:
                    lblTitle.Text = "1. lépés: Telepítés helyének kiválasztása";
                    txtPath.Visible = true;
                    btnBrowse.Visible = true;
                    lblSpace.Visible = true;
                    btnCancel.Visible = false;
                    currentStep++;
                    break;

                case 2:
                    // Whatever is in the text box at this click becomes the install path, so typed
                    // edits override a browsed folder.
                    installPath = txtPath.Text;
                    if (!Directory.Exists(installPath))
                    {
                        try
                        {
                            // Missing parent folders are created as well. Any exception, such as
                            // bad characters or denied access, shows the message and returns
                            // without advancing, so the user can fix the path and press Next
                            // again.
                            Directory.CreateDirectory(installPath);
                        }
                        catch
                        {
                            MessageBox.Show("A megadott útvonal nem létrehozható!", "Hiba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                    lblTitle.Text = "2. lépés: Ellenőrzés";
                    txtPath.Visible = false;
                    btnBrowse.Visible = false;
                    lblSpace.Visible = false;
                    lblStatus.Text = "Telepítési útvonal ellenőrizve:\n" + installPath;
                    currentStep++;
                    break;

                case 3:
                case 4:
                    if (currentStep == 3)
                    {
                        lblTitle.Text = "3. lépés: Telepítés folyamatban...";
                        progressBar.Visible = true;
                        lblStatus.Text = "Letöltés ...";
                        btnCancel.Visible = true;
                        // A new source for each attempt means a Cancel from an earlier, cancelled
                        // attempt doesn't affect a retry.
                        this.cts = new CancellationTokenSource();
                        // Next stays off while the download runs, so a second click can't start another.
                        btnNext.Enabled = false;
                        try
                        {
                            await DownloadFilesFromJson(
                                jsonUrl,
                                installPath,
                                progressBar,
                                lblStatus,
                                cts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // The user was already told in BtnCancel_Click, so only the download
                            // controls are hidden. currentStep stays 3.
                            btnCancel.Visible = false;
                            progressBar.Visible = false;
                            return;
                        }
                        catch (Exception ex)
                        {
                            // The list or a file failed. currentStep stays 3 here too, so Next retries.
                            btnCancel.Visible = false;
                            progressBar.Visible = false;
                            MessageBox.Show("A letöltés nem sikerült:\n" + ex.Message, "Hiba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        finally
                        {
                            // Next is re-enabled on every outcome, which lets the user retry after
                            // a failure or cancel.
                            btnNext.Enabled = true;
                        }

                        // Together with the increment below, a successful download moves
                        // currentStep from 3 to 5 in one click, so the next click lands in case 5.
                        currentStep++;
                    }
                    btnCancel.Visible = false;
                    lblTitle.Text = "4. lépés: Telepítés befejezve!";
                    lblStatus.Text = "A telepítés sikeresen befejeződött.";
                    progressBar.Visible = false;
                    currentStep++;
                    break;

                case 5:
                    MessageBox.Show("A telepítés sikeresen befejeződött!", "Kész", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Closing the only form ends Application.Run and the program.
                    this.Close();
                    break;
            }
        }

        /// <summary>
        /// Expects the list to be a JSON array of relative paths such as ["data/a.pak","game.exe"].
        /// A failure while fetching or parsing the list propagates straight to BtnNext_Click.
        /// </summary>
        private async Task DownloadFilesFromJson(string jsonUrl, string localPath, ProgressBar progressBar, Label lblStatus, CancellationToken token)
        {
            using (HttpClient client = new HttpClient())
            {
              
                // No token is passed here, so a cancel only takes effect once the list has
                // arrived.
                string json = await client.GetStringAsync(jsonUrl);
                token.ThrowIfCancellationRequested();

                List<string> files = JsonConvert.DeserializeObject<List<string>>(json);

                progressBar.Minimum = 0;
                // Every entry, whether downloaded, failed or skipped, adds one to Value. Value
                // therefore ends exactly at Maximum. An empty list skips the loop.
                progressBar.Maximum = files.Count;
                progressBar.Value = 0;

                // An empty path means the current directory. The full form is needed so the prefix
                // check compares normalised paths.
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(localPath) ? "." : localPath);

                // Counts only transfer failures. Entries skipped for resolving outside the folder
                // are not counted.
                int failed = 0;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                for (int i = 0; i < files.Count; i++)
                {
                    token.ThrowIfCancellationRequested();

                    string file = files[i];
                    // Strips the list's file name to get its folder URL, then appends the entry,
                    // so a list URL ending in files.json and the entry data/a.pak give that
                    // folder's URL followed by data/a.pak.
                    string fileUrl = jsonUrl.Replace("files.json", "") + file;
                    // GetFullPath resolves any ".." segments, so an entry like ../x.dll ends up
                    // outside baseFull and is caught by the check below.
                    string localFile = Path.GetFullPath(Path.Combine(baseFull, file.Replace("/", "\\")));
                    // Average time per file so far, assuming file i is counted. Example: 10 s
                    // elapsed at i = 4 gives 2 s per file. With 15 files, 10 remain, so the
                    // estimate is 20 s, shown as 00:20.
                    double avgTimePerFile = sw.Elapsed.TotalSeconds / (i + 1);
                    int remainingFiles = files.Count - (i + 1);
                    double estimatedTimeLeft = avgTimePerFile * remainingFiles;
                    TimeSpan timeLeft = TimeSpan.FromSeconds(estimatedTimeLeft);

                    // Entries that resolve outside the install folder are never written. They only
                    // get a status line and a progress tick.
                    if (!IsInsideFolder(baseFull, localFile))
                    {
                        lblStatus.Text = $"Hiba a fájl letöltésénél: {file}\nHátralévő idő: {(int)timeLeft.TotalMinutes:D2}:{timeLeft.Seconds:D2}";
                        // Pumps pending messages so the label repaints and a Cancel click can be
                        // handled before the next await.
                        Application.DoEvents();
                        progressBar.Value++;
                        continue;
                    }
                    // Creates the entry's subfolders. For data/a.pak, for example, that is the
                    // data folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(localFile));


                    // Kiírjuk a hátralévő időt
                    lblStatus.Text = $"Letöltés: {file}\nHátralévő idő: {(int)timeLeft.TotalMinutes:D2}:{timeLeft.Seconds:D2}";
                    Application.DoEvents(); // hogy UI frissüljön
                    // The catch-all also absorbs cancellation during a transfer. The token check
                    // at the top of the next iteration, or after the loop, then throws it to the caller.
                    try
                    {
                        // With ResponseHeadersRead the body streams into the file instead of being
                        // buffered whole in memory first.
                        using (HttpResponseMessage response = await client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, token))
                        {
                            // A non-success status throws here and is handled by the catch below
                            // as a failed file.
                            response.EnsureSuccessStatusCode();

                            // FileMode.Create overwrites an existing file, so a retry replaces the
                            // files written by an earlier attempt.
                            using (var fs = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await response.Content.CopyToAsync(fs, token);

                            }
                        }
                    }
                    catch
                    {
                        failed++;
                        lblStatus.Text = $"Hiba a fájl letöltésénél: {file}\nHátralévő idő: {(int)timeLeft.TotalMinutes:D2}:{timeLeft.Seconds:D2}";
                        Application.DoEvents();
                    }
                    // This runs for both successful and failed files. A failed file shows a status
                    // message and is counted, and the loop moves on.
                    progressBar.Value++;
        
                }
                // Catches a cancel that arrived during the last file, which the catch above
                // absorbed.
                token.ThrowIfCancellationRequested();
                sw.Stop();
                // Failed files are reported once the rest are in, so the wizard doesn't report success.
                if (failed > 0)
                    throw new IOException($"{failed} fájl letöltése nem sikerült.");
            }
        }

        /// <summary>
        /// Adding the separator first stops C:\Game from matching C:\Games\x. The case-insensitive
        /// ordinal comparison fits Windows paths. The base folder itself does not count as inside,
        /// because it lacks the trailing separator.
        /// </summary>
        private static bool IsInsideFolder(string baseFull, string fullPath)
        {
            string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
