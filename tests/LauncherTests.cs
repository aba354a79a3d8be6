// Runs the built launcher under mono, as users do, against an update server served from the test's own bytes.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public sealed class LauncherTests : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string GameFolder = Path.Combine(Root, "stubs/game/bin/Debug/net48");
    const string Game = "Runegard Test Server.exe";

    /// <summary>
    /// Each test instance gets its own temporary HOME, so installed releases and logs never carry
    /// over between tests; Dispose deletes the whole tree.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    readonly string cache;
    /// <summary>
    /// served maps a request path without its leading slash to the exact bytes returned, and
    /// requested records every path asked for; the server thread appends to requested under a lock
    /// on that list.
    /// </summary>
    readonly Dictionary<string, byte[]> served = new();
    readonly List<string> requested = new();
    readonly HttpListener listener = new();
    readonly string updateRoot;

    public LauncherTests()
    {
        // The cache path is built from HOME because Launch removes XDG_DATA_HOME from the
        // launcher's environment; releases, staging folders and updater.log are expected there.
        cache = Path.Combine(home, ".local/share/Runegard/TestServer");
        // Binding to port 0 makes the OS pick a free loopback port, which is stopped again so the
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        updateRoot = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(updateRoot);
        listener.Start();
        // Serve runs on a pool thread for the whole test; closing the listener in Dispose makes
        // GetContext throw, which ends the loop.
        Task.Run(Serve);
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(home, true);
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            lock (requested) requested.Add(path);
            // Unknown paths get a redirect rather than a 404, so removing latest.txt tests how the
            // launcher treats a redirected manifest.
            if (served.TryGetValue(path, out byte[]? body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
            }
            else
                context.Response.Redirect(updateRoot + "elsewhere");
            context.Response.Close();
        }
    }

    /// <summary>
    /// The ZipArchive must be disposed before ToArray so the central directory is written into the
    /// stream.
    /// </summary>
    static byte[] Package(params (string Name, byte[] Data)[] entries)
    {
        var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
                using (Stream stream = zip.CreateEntry(name).Open())
                    stream.Write(data);
        return bytes.ToArray();
    }

    static (string, byte[])[] Client() =>
        new[] { (Game, File.ReadAllBytes(Path.Combine(GameFolder, Game))), ("init.lua", Encoding.ASCII.GetBytes("-- init\n")) };

    /// <summary>
    /// The manifest line is the release number, a space, and the lowercase hex SHA-256 of the
    /// package, e.g. release 7 gives "7 " plus 64 hex digits and a newline; the package itself is
    /// served at that digest plus ".zip".
    /// </summary>
    string Publish(int release, byte[] package)
    {
        string digest = Convert.ToHexStringLower(SHA256.HashData(package));
        served["latest.txt"] = Encoding.ASCII.GetBytes($"{release} {digest}\n");
        served[digest + ".zip"] = package;
        return digest;
    }

    (int Exit, string Output) Launch(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/RunegardUpdater.exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = home;
        start.Environment.Remove("XDG_DATA_HOME");
        start.Environment["RUNEGARD_UPDATE_ROOT"] = updateRoot;
        using Process process = Process.Start(start)!;
        // Reading stdout to the end before waiting keeps a full pipe from blocking the child; the
        // 60-second wait then must succeed.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output);
    }

    string Log() => File.ReadAllText(Path.Combine(cache, "updater.log"));

    [Fact]
    public void UpdateOnlyInstallsNewerRelease()
    {
        string digest = Publish(7, Package(Client()));

        Assert.Equal(0, Launch("--update-only").Exit);

        // The expected folder name joins the release number with the first 12 hex digits of the
        // digest.
        string installed = Path.Combine(cache, "release-7-" + digest[..12]);
        Assert.True(File.Exists(Path.Combine(installed, Game)));
        Assert.True(File.Exists(Path.Combine(installed, "init.lua")));
        Assert.Equal("7", File.ReadAllText(Path.Combine(installed, "release.txt")));
        Assert.Contains("Versão instalada: 7", Log());
        Assert.Empty(Directory.GetDirectories(cache, "staging-*"));
    }

    [Fact]
    public void WindowStartsNewestInstalledReleaseWhenManifestIsNotNewer()
    {
        foreach (int release in new[] { 5, 4 })
        {
            // Releases 5 and 4 are placed in the cache under names not tied to any digest, and the
            // manifest announces 5, which is not newer, so the launcher should start
            // release-5-cached and fetch no zip.
            string folder = Directory.CreateDirectory(Path.Combine(cache, $"release-{release}-cached")).FullName;
            File.Copy(Path.Combine(GameFolder, Game), Path.Combine(folder, Game));
            File.WriteAllText(Path.Combine(folder, "release.txt"), release.ToString());
        }
        Publish(5, Package(Client()));

        var (exit, output) = Launch();

        Assert.Equal(0, exit);
        Assert.Contains("release 5 em " + Path.Combine(cache, "release-5-cached"), output);
        Assert.DoesNotContain(requested, path => path.EndsWith(".zip"));
    }

    [Theory]
    [InlineData("malformed manifest", "Manifesto inválido.")]
    [InlineData("oversized manifest", "Resposta inválida do servidor de atualização.")]
    [InlineData("redirect", "Resposta inválida do servidor de atualização.")]
    [InlineData("digest mismatch", "A verificação SHA-256 do pacote falhou.")]
    [InlineData("no init.lua", "O pacote não contém o cliente completo.")]
    [InlineData("entry outside the folder", "Arquivo fora da pasta do jogo.")]
    [InlineData("repeated entry", "already exists")]
    public void RejectedUpdateInstallsNothing(string fault, string message)
    {
        // Client returns the game at index 0 and init.lua at index 1, so RemoveAt(1) drops
        // init.lua and entries[1] repeats it.
        var entries = Client().ToList();
        if (fault == "no init.lua") entries.RemoveAt(1);
        if (fault == "entry outside the folder") entries.Add(("../x", new byte[1]));
        if (fault == "repeated entry") entries.Add(entries[1]);
        string digest = Publish(3, Package(entries.ToArray()));
        // The leading zero in "03" is expected to be refused as a malformed manifest.
        if (fault == "malformed manifest") served["latest.txt"] = Encoding.ASCII.GetBytes("03 " + digest);
        // Padding to 300 characters makes the manifest exceed the size the launcher accepts.
        if (fault == "oversized manifest") served["latest.txt"] = Encoding.ASCII.GetBytes($"3 {digest}".PadRight(300));
        if (fault == "redirect") served.Remove("latest.txt");
        // The same entries in reverse order give different zip bytes, so their hash no longer
        // matches the published digest.
        if (fault == "digest mismatch") served[digest + ".zip"] = Package(Client().Reverse().ToArray());

        Assert.Equal(1, Launch("--update-only").Exit);

        // Whatever the fault, the exit code is 1 and no release or staging folder may remain.
        Assert.Empty(Directory.GetDirectories(cache, "release-*"));
        Assert.Empty(Directory.GetDirectories(cache, "staging-*"));
        Assert.Contains("Falha na atualização: ", Log());
        Assert.Contains(message, Log());
    }
}
