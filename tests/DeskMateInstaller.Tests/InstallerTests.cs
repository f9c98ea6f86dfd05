/*
 * Tests the installer by loading its type through reflection, running its Main on a single STA
 * thread and reading or driving its window through private static fields named form, status,
 * button and bar. The Site fixture starts a bash script that serves a work folder on a free
 * loopback port, then points http_proxy and XDG_CONFIG_HOME at that site and that folder for the
 * rest of the process. Each test writes update.json into the www folder and then runs the
 * installer. It then checks the status text, the progress bar and files in the temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The stand-in site from stubs/start.sh, on a free port of 127.0.0.1, with a temporary work folder.
public class Site : IDisposable
{
    public readonly string Work = Path.Combine(Path.GetTempPath(), "dm-tests-" + Guid.NewGuid().ToString("N"));
    readonly Process process;

    public Site()
    {
        // Binding to port 0 makes the system pick a free port. The listener is stopped at once so
        // the script can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/start.sh");
        process = Process.Start(new ProcessStartInfo("bash", script + " " + Work + " " + port) { UseShellExecute = false });
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Work, "config"));
        // Retries the connection every 200 ms until the script is listening. On the 301st failure,
        // about a minute in, the SocketException is rethrown.
        for (int i = 0; ; i++)
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) { if (i == 300) throw; Thread.Sleep(200); }
    }

    // Stops or resumes the site, so that a test can see the window before the site answers.
    public void Pause(bool stop) => Process.Start("kill", (stop ? "-STOP " : "-CONT ") + process.Id).WaitForExit();

    public void Dispose()
    {
        process.Kill();
        Directory.Delete(Work, true);
    }
}

public class InstallerTests : IClassFixture<Site>
{
    /// <summary>
    /// The string is 64 hex digits, the length of a SHA-256 digest written in hex.
    /// </summary>
    const string Zeros = "0000000000000000000000000000000000000000000000000000000000000000";
    /// <summary>
    /// Type.GetType returns null here if the assembly or type can't be found by this
    /// assembly-qualified name.
    /// </summary>
    static readonly Type Program = Type.GetType("DeskMateInstaller, DeskMateInstaller");
    /// <summary>
    /// Windows Forms needs an STA thread, so every Run call queues its work here instead of running
    /// on the test thread.
    /// </summary>
    static readonly BlockingCollection<Action> StaWork = new BlockingCollection<Action>();
    static readonly string Temp = Path.GetTempPath();
    readonly Site site;
    readonly string www;

    static InstallerTests()
    {
        // Actions run one at a time in queue order. IsBackground keeps this thread from holding
        // the process open after the tests finish.
        var thread = new Thread(() => { foreach (var action in StaWork.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public InstallerTests(Site site)
    {
        this.site = site;
        www = Path.Combine(site.Work, "www");
        // xUnit builds a new instance for each test, so every test starts without a leftover
        // record.
        File.Delete(Path.Combine(Temp, "dm-webinst.txt"));
    }

    /// <summary>
    /// Reads a private static field of the installer by name. The cast throws if the field holds
    /// another type.
    /// </summary>
    static T Get<T>(string field) => (T)Program.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    // Runs Main on the one STA thread, calling tick on it while the window is open. Returns the status
    // once the button says Close (then closes the window), or null when the window closed otherwise.
    static string Run(Action tick, params string[] args)
    {
        string result = null;
        var done = new ManualResetEventSlim();
        // Main blocks in the window's message loop, so the timer's Tick runs on this same thread
        // every 20 ms while the window is open.
        StaWork.Add(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                tick?.Invoke();
                if (Get<Button>("button").Text != "Close") return;
                timer.Stop();
                result = Get<Label>("status").Text;
                Get<Form>("form").Close();
            };
            timer.Start();
            // Main takes a string[], so the args array is wrapped as the single invocation
            // argument.
            try { Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
            finally
            {
                timer.Dispose();
                // Pumps messages for one second after Main returns, so queued window work finishes
                // before the next test uses the thread.
                for (var until = DateTime.Now.AddSeconds(1); DateTime.Now < until; Thread.Sleep(10)) Application.DoEvents();
                done.Set();
            }
        });
        // A Main that hangs fails the test after one minute instead of blocking the test run
        // forever.
        Assert.True(done.Wait(TimeSpan.FromMinutes(1)));
        return result;
    }

    string Sha256(string file)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(www, file)))).Replace("-", "").ToLowerInvariant();
    }

    void Update(string version, string file, string sha) => File.WriteAllText(Path.Combine(www, "update.json"),
        "{\"version\": \"" + version + "\", \"download\": \"https://deskmate.jalvevik.com/" + file + "\", \"sha256\": \"" + sha + "\"}");

    [Fact]
    public void DryRunVerifiesTheDownloadAndRecordsIt()
    {
        string sha = Sha256("setup.exe");
        // Escaped slashes, uneven spacing and an uppercase hash check that parsing and the hash
        // comparison tolerate these forms.
        File.WriteAllText(Path.Combine(www, "update.json"),
            "{\"version\" : \"2.4.1\",\"download\":\"https:\\/\\/github.com\\/setup.exe\", \"sha256\":  \"" + sha.ToUpperInvariant() + "\"}");

        Assert.Null(Run(null, "--dry-run"));

        long size = new FileInfo(Path.Combine(www, "setup.exe")).Length;
        Assert.Equal("OK 2.4.1 " + sha + " " + size, File.ReadAllText(Path.Combine(Temp, "dm-webinst.txt")));
        Assert.False(File.Exists(Path.Combine(Temp, "DeskMate-Setup-2.4.1.exe")));
    }

    [Fact]
    public void InstallStartsTheVerifiedSetup()
    {
        string record = Path.Combine(Temp, "dm-setup.txt");
        File.Delete(record);
        Update("2.5.0-beta", "setup.exe", Sha256("setup.exe"));

        Assert.Null(Run(null));

        // The setup runs as its own process, so this waits up to about ten seconds for its record
        // to appear.
        for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(100);
        // The version "2.5.0-beta" is expected to yield a file named with "2.5.0" only.
        Assert.Equal(Path.Combine(Temp, "DeskMate-Setup-2.5.0.exe"), File.ReadAllText(record));
    }

    [Fact]
    public void CancelDuringTheDownloadClosesTheWindow()
    {
        // 64 << 20 is 67,108,864 zero bytes, large enough that the download is still running when
        // the click lands.
        File.WriteAllBytes(Path.Combine(www, "big.bin"), new byte[64 << 20]);
        Update("3.0", "big.bin", Sha256("big.bin"));
        string start = null;
        // Stopping the site's process keeps the first tick from seeing anything past the window's
        // opening text.
        site.Pause(true);

        string result = Run(() =>
        {
            if (start == null)
            {
                start = Get<Form>("form").Text + " / " + Get<Label>("status").Text;
                site.Pause(false);
            }
            // A status ending in " MB" marks download progress, so the button is clicked
            // mid-download.
            if (Get<Label>("status").Text.EndsWith(" MB")) Get<Button>("button").PerformClick();
        }, "--dry-run");

        Assert.Equal("DeskMate Installer / Finding the newest version...", start);
        Assert.Null(result);
        Assert.False(File.Exists(Path.Combine(Temp, "dm-webinst.txt")));
        var partial = new FileInfo(Path.Combine(Temp, "DeskMate-Setup-3.0.exe"));
        // A length unchanged after half a second shows that writing to the partial file stopped.
        long size = partial.Length;
        Thread.Sleep(500);
        partial.Refresh();
        Assert.Equal(size, partial.Length);
    }

    [Theory]
    [InlineData("{\"version\": \"9\", \"download\": \"https://github.com/setup.exe\"}", "The update information on the website looks wrong.")]
    [InlineData("{\"version\": \"9\", \"download\": \"https://cdn.github.com/setup.exe\", \"sha256\": \"" + Zeros + "\"}", "The download address isn't one DeskMate trusts.")]
    [InlineData("{\"version\": \"9\", \"download\": \"https://github.com/setup.exe\", \"sha256\": \"" + Zeros + "\"}", "The download was changed or corrupted (checksum mismatch). Nothing was installed.")]
    [InlineData(null, "Couldn't reach deskmate.jalvevik.com. Check your internet.")]
    public void ErrorsShowTheirMessage(string json, string message)
    {
        string update = Path.Combine(www, "update.json");
        string download = Path.Combine(Temp, "DeskMate-Setup-9.exe");
        File.Delete(download);
        // With no update.json, the request for it fails and the connection error is expected.
        if (json == null) File.Delete(update); else File.WriteAllText(update, json);

        Assert.Equal(message, Run(null));
        Assert.Equal(0, Get<ProgressBar>("bar").Value);
        Assert.False(File.Exists(download));
    }
}
