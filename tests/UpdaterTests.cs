/*
 * Runs the built updater under mono against a stub update server and checks its log and installed
 * files. The constructor copies the Debug net48 build into a temporary install directory, Serve
 * must start the server before Run, and Run reads the updater log and then deletes it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;

public class UpdaterTests : IDisposable {
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets fresh install and served
    /// directories.
    /// </summary>
    readonly string install = Directory.CreateTempSubdirectory().FullName, served = Directory.CreateTempSubdirectory().FullName;
    Process server;

    public UpdaterTests() {
        foreach (string f in Directory.GetFiles(Repo + "src/bin/Debug/net48")) File.Copy(f, Path.Combine(install, Path.GetFileName(f)));
    }

    public void Dispose() { server.Kill(); server.WaitForExit(); }

    void Serve(string dir) {
        server = Process.Start(new ProcessStartInfo(Repo + "stubs/update-server", dir) { RedirectStandardOutput = true });
        // Blocks until the server prints ACCEPT, or until its output ends, so the updater does not
        // start before the server is listening.
        while (server.StandardOutput.ReadLine() is string line && line != "ACCEPT") { }
    }

    string Run() {
        Process.Start("mono", Path.Combine(install, "clientupdater.exe")).WaitForExit();
        string log = Path.Combine(install, "logs", "updater.log"), text = File.ReadAllText(log);
        // Deleting the log means each Run returns only that run's output, even when one test calls
        // Run several times.
        File.Delete(log);
        return text;
    }

    string Read(string path) => File.ReadAllText(Path.Combine(install, path));

    [Fact]
    public void InstallsTheRelease() {
        Serve(Repo + "stubs/release");
        Assert.Contains("Guncelleme denetimi tamamlandi: 1.1.0", Run());
        Assert.Equal("hello\n", Read("readme.txt"));
        Assert.Equal("help\n", Read("docs/help.txt"));
        Assert.Equal("1.1.0", Read("updates/installed-version.txt").Trim());
    }

    [Fact]
    public void RefusesUnsafeOrCorruptUpdates() {
        Serve(served);
        File.WriteAllText(Path.Combine(served, "a.txt"), "new");
        File.WriteAllText(Path.Combine(install, "a.txt"), "old");
        // The hash is of the three bytes "new", so size 3 with this hash describes the served file
        // exactly.
        string url = "https://localhost:8443/a.txt", sha = Convert.ToHexString(SHA256.HashData("new"u8)), settings = Path.Combine(install, "elnefen-update.json");
        void Refused(string manifest, string message) {
            File.WriteAllText(Path.Combine(served, "manifest.json"), manifest);
            Assert.Contains(message, Run());
            Assert.Equal("old", Read("a.txt"));
            // A refused update must leave the old file and no leftover .part download.
            Assert.False(File.Exists(Path.Combine(install, "a.txt.part")));
        }
        string One(string path, string url, int size, string sha) =>
            $$"""{"version":"2","files":[{"path":"{{path}}","url":"{{url}}","size":{{size}},"sha256":"{{sha}}"}]}""";
        // The size is right but the hash is wrong; the next case has the right hash but size 4.
        Refused(One("a.txt", url, 3, "00"), "a.txt ozeti gecersiz.");
        Refused(One("a.txt", url, 4, sha), "a.txt boyutu gecersiz.");
        Refused(One("../a.txt", url, 3, sha), "Guvenli olmayan dosya yolu reddedildi.");
        Refused(One("a.txt", "http://localhost:8443/a.txt", 3, sha), "Guvenli olmayan dosya adresi reddedildi: a.txt");
        Refused("""{"version":"2"}""", "Gecersiz manifest.");
        // Each settings change is refused before any manifest is read, so these cases pass an
        // empty manifest.
        File.WriteAllText(settings, """{"updateUrl":"http://localhost:8443/manifest.json"}""");
        Refused("", "Guvenli olmayan guncelleme adresi reddedildi.");
        File.WriteAllText(settings, "{}");
        Refused("", "Guncelleme adresi yok.");
        File.Delete(settings);
        Refused("", "Yapilandirma bulunamadi.");
    }
}
