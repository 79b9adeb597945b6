/*
 * Tests VeilSetup's install by calling its Main with console flags against VeilServer, which the
 * static constructor starts once on a free loopback port and whose URL it puts in VEIL_BASE_URL.
 * Each test instance builds a small client folder under its own root and publishes it as parts
 * plus manifest into the shared Served folder. Tests then check Main's return code and the files
 * left in target. Because Served is shared, corruption from one test is undone by the next
 * constructor republishing it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Runs VeilSetup.Main in console mode against the stand-in server, which every test republishes
/// into the one folder it serves.
/// </summary>
public class InstallTests : IDisposable
{
    /// <summary>
    /// Static so the single server thread from the static constructor keeps serving whatever each
    /// instance republishes here; root is per instance, so Dispose removes only this test's files.
    /// </summary>
    private static readonly string Served = Path.Combine(Path.GetTempPath(), "VeilTests_" + Guid.NewGuid());
    private readonly string root = Path.Combine(Path.GetTempPath(), "VeilTests_" + Guid.NewGuid());
    private readonly string target;

    static InstallTests()
    {
        // Port 0 makes the OS choose a free loopback port, which is released so HttpListener can
        // bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        VeilServer.Serve(Served, port);
        Environment.SetEnvironmentVariable("VEIL_BASE_URL", "http://127.0.0.1:" + port + "/downloads/");
    }

    public InstallTests()
    {
        target = Path.Combine(root, "target");
        string client = Path.Combine(root, "client");
        Directory.CreateDirectory(Path.Combine(client, "runtime", "lib"));
        File.WriteAllText(Path.Combine(client, "runtime", "veil.jar"), "jar");
        File.WriteAllText(Path.Combine(client, "runtime", "runtime.json"), "{}");
        File.WriteAllText(Path.Combine(client, "runtime", "lib", "new.jar"), "lib");
        // veil.exe must be in the test output folder; it writes launched.txt into its working
        // folder, which the launch tests look for.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "veil.exe"), Path.Combine(client, "veil.exe"));
        // Split deletes and recreates Served, so any part or manifest altered by an earlier test
        // is replaced.
        VeilServer.Publish(client, Served);
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    [Fact]
    public void ConsoleInstallReplacesOldLibAndDoesNotLaunch()
    {
        Directory.CreateDirectory(Path.Combine(target, "runtime", "lib"));
        File.WriteAllText(Path.Combine(target, "runtime", "lib", "old.jar"), "old");

        // old.jar is expected to vanish, so runtime/lib is replaced rather than merged.
        Assert.Equal(0, VeilSetup.Main(new[] { "--headless", "--dir=" + target, "--no-launch" }));

        Assert.False(File.Exists(Path.Combine(target, "runtime", "lib", "old.jar")));
        Assert.Equal("lib", File.ReadAllText(Path.Combine(target, "runtime", "lib", "new.jar")));
        Assert.Equal("jar", File.ReadAllText(Path.Combine(target, "runtime", "veil.jar")));
        // A launch would write launched.txt asynchronously, so the absence is only checked after a
        // wait.
        Thread.Sleep(3000);
        Assert.False(File.Exists(Path.Combine(target, "launched.txt")));
    }

    [Fact]
    public void InstallStartsVeilExeInTarget()
    {
        Assert.Equal(0, VeilSetup.Main(new[] { "--headless", "--dir=" + target }));

        string launched = Path.Combine(target, "launched.txt");
        // Polls up to 300 × 100 ms, about 30 seconds.
        for (int i = 0; i < 300 && !File.Exists(launched); i++) Thread.Sleep(100);
        Assert.True(File.Exists(launched));
    }

    [Fact]
    public void WithoutDirInstallsBesideExeHoldingRuntimeJson()
    {
        Directory.CreateDirectory(Path.Combine(target, "runtime"));
        File.WriteAllText(Path.Combine(target, "runtime", "runtime.json"), "{}");
        string exe = Path.Combine(target, "VeilSetup.exe");
        File.Copy(typeof(VeilSetup).Assembly.Location, exe);
        // With ApplicationBase set to target, the copied exe runs from target and, given no --dir,
        // must install beside the runtime/runtime.json placed there.
        AppDomain domain = AppDomain.CreateDomain("beside", null, new AppDomainSetup { ApplicationBase = target });
        try
        {
            Assert.Equal(0, domain.ExecuteAssembly(exe, new[] { "--headless", "--no-launch" }));
        }
        finally
        {
            AppDomain.Unload(domain);
        }

        Assert.True(File.Exists(Path.Combine(target, "runtime", "lib", "new.jar")));
    }

    [Theory]
    [InlineData("part")]
    [InlineData("jar")]
    [InlineData("entry")]
    public void IntegrityFailureStopsInstall(string fault)
    {
        string zip = Path.Combine(root, "bad.zip");
        // One extra byte in part3 makes its SHA-256 differ from the manifest entry.
        if (String.Equals(fault, "part"))
            File.AppendAllText(Path.Combine(Served, "veil-client.part3"), "x");
        if (String.Equals(fault, "jar"))
        {
            ZipFile.CreateFromDirectory(Path.Combine(root, "client"), zip);
            VeilServer.Split(zip, new string('0', 64), Served);
        }
        if (String.Equals(fault, "entry"))
        {
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(archive.CreateEntry("../evil.txt").Open())) w.Write("evil");
                using (StreamWriter w = new StreamWriter(archive.CreateEntry("runtime/veil.jar").Open())) w.Write("jar");
            }
            // SHA-256 of "jar", so only the entry outside the target can stop the install.
            VeilServer.Split(zip, "0163f1eea7894350060624d315234d40c508ab251ba121714e234503045faadd", Served);
        }

        Assert.Equal(1, VeilSetup.Main(new[] { "--headless", "--dir=" + target, "--no-launch" }));

        Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        Assert.Equal(String.Equals(fault, "jar"), File.Exists(Path.Combine(target, "runtime", "veil.jar")));
    }
}
