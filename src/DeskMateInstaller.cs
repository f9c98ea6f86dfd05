using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

static class DeskMateInstaller
{
    const string UpdateUrl = "https://deskmate.jalvevik.com/update.json";

    // Only these hosts are allowed to serve the installer. update.json is fetched
    // over HTTPS, but if its `download` URL were ever pointed at a different (or insecure)
    // host, the SHA-256 check alone would still let that host pick the bytes. Pinning the
    // download to our own CDN / GitHub release assets keeps the trust boundary explicit.
    static readonly string[] AllowedHosts = {
        "deskmate.jalvevik.com",
        "github.com",
        "objects.githubusercontent.com",
        "release-assets.githubusercontent.com"
    };

    static Form form;
    static Label status;
    static ProgressBar bar;
    static Button button;
    static bool dryRun;

    [STAThread]
    static void Main(string[] args)
    {
        dryRun = Array.IndexOf(args, "--dry-run") >= 0;

        // Turn on TLS 1.2 and TLS 1.3; fall back to TLS 1.2 alone where 1.3 isn't available.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
        catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Match DeskMate's look: dark background, light grey text, orange accent.
        var bg = Color.FromArgb(21, 23, 28);
        var fg = Color.FromArgb(230, 232, 238);
        var accent = Color.FromArgb(255, 138, 61);

        form = new Form();
        form.Text = "DeskMate Installer";
        form.ClientSize = new Size(380, 150);
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.BackColor = bg;
        form.ForeColor = fg;
        form.Font = new Font("Segoe UI", 9.5f);
        try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var title = new Label { Text = "DeskMate", Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = accent, AutoSize = true, Location = new Point(18, 14) };
        status = new Label { Text = "Finding the newest version...", AutoSize = false, Size = new Size(344, 34), Location = new Point(18, 48) };
        bar = new ProgressBar { Location = new Point(18, 84), Size = new Size(344, 14), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        button = new Button { Text = "Cancel", Location = new Point(282, 108), Size = new Size(80, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(36, 40, 50), ForeColor = fg };
        button.FlatAppearance.BorderColor = Color.FromArgb(47, 52, 64);
        button.Click += (s, e) => form.Close();

        form.Controls.AddRange(new Control[] { title, status, bar, button });
        // Run starts only after the window is visible, and it handles its own errors.
        form.Shown += async (s, e) => await Run();
        Application.Run(form);
    }

    static async Task Run()
    {
        string installerPath = null;
        DownloadProgressChangedEventHandler handler = null;
        FormClosingEventHandler cancelHandler = null;
        try
        {
            // 1) ask the site which version is current — always fresh, never cached
            string json;
            using (var wc = new WebClient())
            {
                wc.Headers["Cache-Control"] = "no-cache";
                // The ticks query makes every request URL unique, so no cache on the way can
                // return an older update.json.
                json = await wc.DownloadStringTaskAsync(UpdateUrl + "?t=" + DateTime.UtcNow.Ticks);
            }
            string version  = Field(json, "version");
            string download = Field(json, "download");
            // A missing sha256 becomes "", which fails the 64-hex check. Lowercasing lets it
            // compare equal to the lowercase hash built below.
            string sha      = (Field(json, "sha256") ?? "").ToLowerInvariant();
            if (version == null || download == null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
                throw new Exception("The update information on the website looks wrong.");

            // Reject a download URL that points somewhere other than our CDN / GitHub release assets.
            Uri installerUri = new Uri(download);
            // Hosts must match exactly, so a subdomain of an allowed host is rejected. A malformed
            // URL has already thrown in new Uri, and its message is shown.
            if (installerUri.Scheme != "https" || Array.IndexOf(AllowedHosts, installerUri.Host.ToLowerInvariant()) < 0)
                throw new Exception("The download address isn't one DeskMate trusts.");

            // 2) download the real installer, with a progress bar
            status.Text = "Downloading DeskMate " + version + "...";
            bar.Style = ProgressBarStyle.Continuous;
            // Keeping only digits and dots stops the version from putting path separators into the
            // temp file name, so "2.4.1-beta" gives DeskMate-Setup-2.4.1.exe.
            installerPath = Path.Combine(Path.GetTempPath(), "DeskMate-Setup-" + Regex.Replace(version, "[^0-9.]", "") + ".exe");

            // Closing the window while the transfer runs cancels the download.
            using (var wc = new WebClient())
            {
                handler = (s, e) =>
                {
                    // ProgressBar.Value throws outside 0..100, so the reported percentage is
                    // clamped before it is shown.
                    bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                    status.Text = string.Format("Downloading DeskMate {0}...  {1:0.0} / {2:0.0} MB",
                        version, e.BytesReceived / 1048576.0, e.TotalBytesToReceive / 1048576.0);
                };
                wc.DownloadProgressChanged += handler;
                // CancelAsync makes the awaited download fail, and the catch below then returns
                // because closing the window has already disposed it.
                cancelHandler = (s, e) => wc.CancelAsync();
                form.FormClosing += cancelHandler;
                // Once the download has ended, closing the window has nothing left to cancel.
                try { await wc.DownloadFileTaskAsync(installerUri, installerPath); }
                finally { form.FormClosing -= cancelHandler; }
            }

            // 3) verify before running — never execute something we can't confirm is genuine
            status.Text = "Checking the download...";
            string actual;
            using (var fs = File.OpenRead(installerPath))
            using (var sha256 = SHA256.Create())
                actual = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            if (actual != sha)
            {
                // The unverified file is removed so it can't be run later. A failed delete is
                // ignored so the checksum message still shows.
                try { File.Delete(installerPath); } catch { }
                throw new Exception("The download was changed or corrupted (checksum mismatch). Nothing was installed.");
            }

            if (dryRun)  // test mode: download + verify only, don't install
            {
                // The dry-run result is written as one line: OK, the version, the verified hash
                // and the file size in bytes.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "dm-webinst.txt"), "OK " + version + " " + actual + " " + new FileInfo(installerPath).Length);
                File.Delete(installerPath);
                form.Close();
                return;
            }

            // 4) start the downloaded installer
            status.Text = "Installing DeskMate " + version + "...";
            var psi = new System.Diagnostics.ProcessStartInfo(installerPath);
            psi.UseShellExecute = true;
            System.Diagnostics.Process.Start(psi);
            await Task.Delay(800);   // give the installer a moment to start before closing
            form.Close();
        }
        catch (Exception ex)
        {
            // Once the window is closed, by Cancel or by cancelling the download, updating its
            // controls would throw, so the error is dropped.
            if (form.IsDisposed) return;
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = 0;
            status.Text = ex is WebException ? "Couldn't reach deskmate.jalvevik.com. Check your internet." : ex.Message;
            button.Text = "Close";
        }
    }

    static string Field(string json, string key)
    {
        // tolerant: finds  "key" : "value"   anywhere, ignoring whitespace between pieces
        var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        // Regex.Unescape turns JSON escapes such as \" back into characters. A missing key gives
        // null, which Run treats as bad update information.
        return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
    }
}
