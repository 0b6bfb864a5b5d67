using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

internal static class Program
{
    /// <summary>
    /// Exit codes: 0 means installed and started, 1 means the embedded package is missing, 2 means
    /// the app is missing after extraction, and 99 means any other exception.
    /// </summary>
    private static int Main()
    {
        try
        {
            string appName = "BRINOFEN Canvas";
            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                appName);
            string packageName = "mx_canvas_package.zip";
            string resourceName = Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .FirstOrDefault((name) => string.Equals(name, packageName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Console.Error.WriteLine("Missing embedded package.");
                return 1;
            }

            // A GUID file name keeps concurrent runs from sharing one temp copy of the package.
            string tempZip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (input == null)
                {
                    Console.Error.WriteLine("Missing embedded package stream.");
                    return 1;
                }

                using (var output = File.Create(tempZip))
                {
                    input.CopyTo(output);
                }
            }

            try
            {
                Directory.CreateDirectory(installDir);
                ExtractZip(tempZip, installDir);
            }
            finally
            {
                // A temp file left behind does not fail the install.
                try { File.Delete(tempZip); } catch {}
            }

            string exe = Path.Combine(installDir, "BRINOFEN Canvas.exe");
            if (!File.Exists(exe))
            {
                Console.Error.WriteLine("Missing app: " + exe);
                return 2;
            }

            // 创建桌面快捷方式
            string desktopLnk = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "BRINOFEN Canvas.lnk");
            TryCreateShortcut(desktopLnk, exe, installDir);

            // 启动程序
            Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = installDir,
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 99;
        }
    }

    private static void ExtractZip(string zipPath, string targetDir)
    {
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in zip.Entries)
            {
                string destPath = Path.Combine(targetDir, entry.FullName);
                string relativePath = entry.FullName.Replace('\\', '/').TrimStart('/');
                // Preserved paths are skipped before any directory or file work, so an existing
                // user file is never deleted.
                if (ShouldPreserveExisting(relativePath, destPath)) continue;

                // An entry with an empty Name is a directory entry, such as one for "data/".
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destPath);
                    continue;
                }

                string destDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // ExtractToFile without the overwrite flag throws if the file exists, so the old
                // copy is removed first.
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }

                entry.ExtractToFile(destPath);
            }
        }
    }

    /// <summary>
    /// Matching ignores case and leading slashes. Anything that does not exist yet is still
    /// extracted, so a first install gets the defaults.
    /// </summary>
    private static bool ShouldPreserveExisting(string relativePath, string destPath)
    {
        string normalized = (relativePath ?? "").Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        if (normalized == "client.env" || normalized == "api/.env" || normalized == "global_config.json" || normalized == "history.json")
        {
            return File.Exists(destPath);
        }
        // Under these folders, only existing items are kept, and new files from the package are
        // still added.
        if (normalized == "data" || normalized.StartsWith("data/") || normalized == "output" || normalized.StartsWith("output/") ||
            normalized == "assets" || normalized.StartsWith("assets/"))
        {
            return File.Exists(destPath) || Directory.Exists(destPath);
        }
        return false;
    }

    /// <summary>
    /// Any failure is swallowed, so a missing shortcut never fails the install.
    /// </summary>
    private static void TryCreateShortcut(string shortcutPath, string targetPath, string workingDir)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) return;

            object shell = Activator.CreateInstance(type);
            object shortcut = type.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { shortcutPath }
            );

            shortcut.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { targetPath });
            shortcut.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { workingDir });
            // ",0" selects the first icon in the executable.
            shortcut.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { targetPath + ",0" });
            shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, new object[] { });
        }
        catch
        {
            // 忽略快捷方式创建失败
        }
    }
}
