/*
 * Keeps the game client current and then launches it. With the update-only switch, Main calls Run
 * directly; otherwise it shows a marquee window whose Shown handler starts a background thread
 * that calls Run and closes the window when done. Run holds a named mutex, picks the
 * highest-numbered local client, and asks Update to fetch, verify and extract a newer release into
 * a release folder in the per-user cache. Whichever folder results is the one started, and
 * failures are appended to a log in the same cache.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class RunegardUpdater
{
    /// <summary>
    /// A folder counts as an installed client only when this executable exists in it, and an
    /// extracted package is accepted only when it contains it.
    /// </summary>
    private const string Game = "Runegard Test Server.exe";
    private static readonly string UpdateRoot = Environment.GetEnvironmentVariable("RUNEGARD_UPDATE_ROOT") ??
        "https://game-updates.example/updates/";
    /// <summary>
    /// This 512 MiB ceiling limits both the package download and the summed uncompressed size of
    /// its entries.
    /// </summary>
    private const long MaxBytes = 512L * 1024 * 1024;
    /// <summary>
    /// This per-user folder holds release folders, staging folders and the log, and it is created
    /// at the start of Run.
    /// </summary>
    private static readonly string Cache = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Runegard", "TestServer");

    [STAThread]
    static int Main(string[] args)
    {
        // With this switch no window is shown, the game is not started, and the exit code reports
        // only whether the update succeeded.
        bool updateOnly = Array.IndexOf(args, "--update-only") >= 0;
        if (updateOnly)
            return Run(true);

        Application.EnableVisualStyles();
        // The worker thread writes this value, and Main reads it after Application.Run returns,
        // which happens once the worker has closed the window.
        int result = 1;
        using (Form progress = new Form())
        {
            progress.Text = "Runegard Test Server";
            progress.StartPosition = FormStartPosition.CenterScreen;
            progress.FormBorderStyle = FormBorderStyle.FixedDialog;
            progress.ControlBox = false;
            progress.ClientSize = new Size(340, 92);
            progress.Controls.Add(new Label
            {
                Text = "Verificando a versão do jogo…",
                Left = 16,
                Top = 16,
                Width = 304
            });
            progress.Controls.Add(new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Left = 16,
                Top = 47,
                Width = 308,
                Height = 18
            });
            // Starting the work on Shown keeps the window painted while Run blocks on the mutex
            // and the network. Close is marshalled back to the UI thread through BeginInvoke.
            progress.Shown += delegate(object sender, EventArgs eventArgs)
            {
                Thread worker = new Thread(delegate()
                {
                    result = Run(false);
                    progress.BeginInvoke(new Action(progress.Close));
                });
                // The thread is a background thread, so it cannot keep the process alive after the
                // message loop ends.
                worker.IsBackground = true;
                worker.Start();
            };
            Application.Run(progress);
        }
        return result;
    }

    private static int Run(bool updateOnly)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string client = Path.Combine(root, "client");
        string error = null;

        try
        {
            Directory.CreateDirectory(Cache);
            using (Mutex singleInstance = new Mutex(false, "Local\\RunegardTestServerUpdate"))
            {
                bool owned;
                try
                {
                    // This waits up to three minutes for another launcher in the same session that
                    // holds the same mutex name.
                    owned = singleInstance.WaitOne(TimeSpan.FromMinutes(3));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still gives ownership to this thread, so the update goes
                    // ahead.
                    owned = true;
                }
                if (!owned)
                    throw new IOException("Outra atualização ainda está em andamento.");
                try
                {
                    // If Update throws, client keeps the FindInstalled result, so the launch below
                    // still uses the newest local copy.
                    client = FindInstalled(client);
                    client = Update(client);
                }
                finally
                {
                    singleInstance.ReleaseMutex();
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            WriteLog("Falha na atualização: " + error);
        }
        if (updateOnly)
            return error == null ? 0 : 1;

        try
        {
            string exe = Path.Combine(client, Game);
            Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = client,
                UseShellExecute = false
            });
            return 0;
        }
        catch (Exception launchError)
        {
            // An update error takes precedence in the message, and the launch error is shown only
            // when the update succeeded.
            MessageBox.Show(error ?? launchError.Message, "Runegard Test Server",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and a trailing newline. A missing file or any other
    /// text gives -1, which ranks below every real release.
    /// </summary>
    private static int Version(string directory)
    {
        string file = Path.Combine(directory, "release.txt");
        int value;
        if (!File.Exists(file) ||
            !int.TryParse(File.ReadAllText(file), NumberStyles.None, CultureInfo.InvariantCulture, out value))
            return -1;
        return value;
    }

    private static string FindInstalled(string client)
    {
        // The bundled folder competes only when its executable exists. For example, a bundled
        // release 3 plus cached release-5 and release-4 folders, each with the executable, yields
        // the release-5 folder.
        int best = File.Exists(Path.Combine(client, Game)) ? Version(client) : -1;
        foreach (string directory in Directory.GetDirectories(Cache, "release-*"))
        {
            int version = Version(directory);
            if (version > best && File.Exists(Path.Combine(directory, Game)))
            {
                best = version;
                client = directory;
            }
        }
        return client;
    }

    private static string Update(string client)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string manifest;
        using (MemoryStream stream = new MemoryStream())
        {
            Download(UpdateRoot + "latest.txt", stream, 256);
            manifest = Encoding.ASCII.GetString(stream.ToArray());
        }
        // The manifest must be a release number without a leading zero, one space, then a
        // 64-character lowercase hex digest. Capping the number at nine digits keeps int.Parse
        // from overflowing.
        Match match = Regex.Match(manifest, @"\A([1-9][0-9]{0,8}) ([a-f0-9]{64})\s*\z");
        if (!match.Success)
            throw new InvalidDataException("Manifesto inválido.");

        int version = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        // A release that is no newer than the chosen client is skipped, but only when that
        // client's executable exists.
        if (version <= Version(client) && File.Exists(Path.Combine(client, Game)))
            return client;

        string digest = match.Groups[2].Value;
        // A unique staging folder for each run keeps partial downloads apart from installed
        // releases.
        string staging = Path.Combine(Cache, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            string archive = Path.Combine(staging, "payload.zip");
            using (FileStream file = File.Create(archive))
                Download(UpdateRoot + digest + ".zip", file, MaxBytes);
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream file = File.OpenRead(archive))
            {
                // BitConverter produces uppercase pairs separated by dashes, so stripping and
                // lowering them gives the manifest's form.
                string actual = BitConverter.ToString(sha256.ComputeHash(file))
                    .Replace("-", "").ToLowerInvariant();
                if (actual != digest)
                    throw new InvalidDataException("A verificação SHA-256 do pacote falhou.");
            }

            string extracted = Path.Combine(staging, "client");
            Directory.CreateDirectory(extracted);
            Extract(archive, extracted);
            if (!File.Exists(Path.Combine(extracted, Game)) ||
                !File.Exists(Path.Combine(extracted, "init.lua")))
                throw new InvalidDataException("O pacote não contém o cliente completo.");
            // Stamping the version here lets FindInstalled rank this folder on later runs.
            File.WriteAllText(Path.Combine(extracted, "release.txt"),
                version.ToString(CultureInfo.InvariantCulture));

            // The folder name joins the version and the first 12 digest characters, for example
            // release-42-0123456789ab.
            string installed = Path.Combine(Cache, "release-" + version + "-" + digest.Substring(0, 12));
            Directory.Move(extracted, installed);
            WriteLog("Versão instalada: " + version);
            return installed;
        }
        finally
        {
            // This runs after the move, so it removes only the archive and any leftovers. Cleanup
            // errors are ignored so they cannot replace the result or the original exception.
            try { Directory.Delete(staging, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static void Extract(string archive, string destination)
    {
        // The trailing separator stops a sibling such as client2 from passing the prefix test.
        string full = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        long total = 0;
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            if (entry.FullName.IndexOf(':') >= 0)
                throw new InvalidDataException("Nome de arquivo inválido.");
            string path = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Arquivo fora da pasta do jogo.");
            // Declared uncompressed sizes are summed, and checked turns an overflow into an
            // OverflowException instead of wrapping back below the limit.
            total = checked(total + entry.Length);
            if (total > MaxBytes)
                throw new InvalidDataException("Pacote expandido acima do limite.");
            // An entry with an empty Name ends in a separator and is a folder.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // CreateNew throws if the file already exists, so a repeated entry name aborts
            // extraction.
            using (Stream input = entry.Open())
            using (FileStream output = new FileStream(path, FileMode.CreateNew))
                input.CopyTo(output);
        }
    }

    private static void Download(string url, Stream output, long limit)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        // Redirects are not followed, so a 3xx reply arrives as a non-OK status and is rejected.
        request.AllowAutoRedirect = false;
        request.Timeout = 8000;
        request.ReadWriteTimeout = 15000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        {
            // ContentLength is -1 when the server sends no length, which passes this check, but
            // the running total below still enforces the limit.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit)
                throw new IOException("Resposta inválida do servidor de atualização.");
            byte[] buffer = new byte[65536];
            long total = 0;
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += count;
                // The total is checked before writing, so output never receives more than limit
                // bytes.
                if (total > limit)
                    throw new IOException("O download excedeu o limite.");
                output.Write(buffer, 0, count);
            }
        }
    }

    /// <summary>
    /// Appends a timestamped line to the cache log. Write failures are swallowed so that logging
    /// cannot raise a new error.
    /// </summary>
    private static void WriteLog(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(Cache, "updater.log"),
                DateTime.Now + " " + message + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
