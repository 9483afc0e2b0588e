// Z10Updater：等 DrariLor 退出后，把 staging 目录（含子目录）覆盖到程序目录，再启动程序。
// 参数：<程序目录> <staging 目录> <exe 名> <主进程 id>（由 UpdateService 传入）
using System.Diagnostics;

// Fewer than four arguments prints the usage to stderr and exits with code 1.
if (args.Length < 4)
{
    Console.Error.WriteLine("[Z10Updater] 用法: Z10Updater <程序目录> <staging 目录> <exe 名> <主进程 id>");
    return 1;
}
var (appDir, staging, exeName) = (args[0], args[1], args[2]);

try
{
    // Blocks until the launcher exits so its files can be overwritten; an id with no process
    // throws ArgumentException, which is taken to mean it has already exited.
    using var launcher = Process.GetProcessById(int.Parse(args[3]));
    launcher.WaitForExit();
}
catch (ArgumentException) { /* 主进程已退出 */ }

foreach (var src in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
{
    // Keeps the relative layout: staging/Games/games.json lands at appDir/Games/games.json.
    var dst = Path.Combine(appDir, Path.GetRelativePath(staging, src));
    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
    File.Copy(src, dst, overwrite: true);
}
Console.WriteLine("[Z10Updater] 已覆盖到 " + appDir);

Process.Start(new ProcessStartInfo(Path.Combine(appDir, exeName)) { WorkingDirectory = appDir, UseShellExecute = false });
return 0;
