using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallerTests
{
    // tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net48/Program.exe
    private static readonly string Installer = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "../../../../src/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/Program.exe"));

    /// <summary>
    /// Each test gets a new empty HOME, so no run sees another run's install.
    /// </summary>
    private static string NewHome() => Directory.CreateTempSubdirectory("installer-home").FullName;

    private static string InstallDir(string home) =>
        Path.Combine(home, ".local/share/Programs/BRINOFEN Canvas");

    private static (int Code, string Output, string Error) Run(string home)
    {
        var start = new ProcessStartInfo("mono")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Installer);
        start.Environment["HOME"] = home;
        // Without this, an inherited XDG_DATA_HOME could move the install away from HOME, and
        // InstallDir would then look in the wrong place.
        start.Environment.Remove("XDG_DATA_HOME");
        using var process = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read to the end, so neither pipe can
        // fill up and block the process while we wait on the other.
        var error = process.StandardError.ReadToEndAsync();
        // The started app writes to the same output, so this also waits for it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void FirstRunInstallsTheDefaultsAndStartsTheAppInTheInstallFolder()
    {
        string home = NewHome();
        string dir = InstallDir(home);

        var run = Run(home);

        Assert.Equal(0, run.Code);
        foreach (string file in new[] { "BRINOFEN Canvas.exe", "client.env", "api/.env", "global_config.json", "history.json", "data/settings.json" })
        {
            Assert.True(File.Exists(Path.Combine(dir, file)), file);
        }
        Assert.Contains("Stand-in app started in " + dir, run.Output);
    }

    [Fact]
    public void ReinstallKeepsTheUsersFilesAndRestoresThePackagesOthers()
    {
        string home = NewHome();
        string dir = InstallDir(home);
        Assert.Equal(0, Run(home).Code);
        string config = Path.Combine(dir, "BRINOFEN Canvas.exe.config");
        string packageConfig = File.ReadAllText(config);
        string[] userFiles = new[] { "global_config.json", "api/.env", "data/settings.json", "data/mine.json" };
        foreach (string file in userFiles)
        {
            File.WriteAllText(Path.Combine(dir, file), "user's " + file);
        }
        // This package file is changed to check that a reinstall restores it while the user's
        // files stay.
        File.WriteAllText(config, "changed");

        Assert.Equal(0, Run(home).Code);

        foreach (string file in userFiles)
        {
            Assert.Equal("user's " + file, File.ReadAllText(Path.Combine(dir, file)));
        }
        Assert.Equal(packageConfig, File.ReadAllText(config));

        // A package file missing under data/ is added again.
        File.Delete(Path.Combine(dir, "data/settings.json"));
        Assert.Equal(0, Run(home).Code);
        Assert.True(File.Exists(Path.Combine(dir, "data/settings.json")));
    }

    [Fact]
    public void AnyOtherErrorExits99WithItsMessageOnStderr()
    {
        string home = NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".local/share"));
        // A plain file where the Programs folder is expected makes the install fail in a way no
        // named case covers.
        File.WriteAllText(Path.Combine(home, ".local/share/Programs"), "");

        var run = Run(home);

        Assert.Equal(99, run.Code);
        Assert.Contains("Programs", run.Error);
    }
}
