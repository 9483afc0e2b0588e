/*
 * Runs the built Z10Updater through dotnet against a throwaway app and staging tree under the temp
 * directory, passing a one-second sleep process as the launcher to wait for and a shell script as
 * the exe. The asserts cover the wait, the overwrite of an existing file, the creation of a staged
 * subfolder and the script's start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace DrariLor.Tests;

public class Z10UpdaterTests
{
    [Fact]
    [UnsupportedOSPlatform("windows")]
    public void Updater_WaitsForLauncher_CopiesStagingOverAppDir_AndStartsExe()
    {
        var root = Path.Combine(Path.GetTempPath(), "z10_" + Guid.NewGuid().ToString("N"));
        var appDir = Path.Combine(root, "app");
        var staging = Path.Combine(root, "staging");
        Directory.CreateDirectory(appDir);
        Directory.CreateDirectory(Path.Combine(staging, "Games"));
        try
        {
            File.WriteAllText(Path.Combine(appDir, "config.json"), "old");
            File.WriteAllText(Path.Combine(staging, "config.json"), "new");
            File.WriteAllText(Path.Combine(staging, "Games", "games.json"), "{}");
            var exe = Path.Combine(appDir, "start.sh");
            // The script writes started.txt in its working directory, which the updater sets to
            // appDir.
            File.WriteAllText(exe, "#!/bin/sh\necho started > started.txt\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var launcher = Process.Start("sleep", "1");

            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Z10Updater.dll"), appDir, staging, "start.sh", launcher.Id.ToString() })
                psi.ArgumentList.Add(arg);
            using var updater = Process.Start(psi)!;
            // The updater must finish within 30 s; it exits with 0 and does not wait for the
            // script.
            Assert.True(updater.WaitForExit(30_000));

            Assert.Equal(0, updater.ExitCode);
            Assert.True(launcher.HasExited);
            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "config.json")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(appDir, "Games", "games.json")));
            var marker = Path.Combine(appDir, "started.txt");
            // Polls up to 50 × 100 ms, about 5 s, since the script keeps running after the updater
            // returns.
            for (var i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}
