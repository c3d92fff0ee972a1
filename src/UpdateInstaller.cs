/*
 * Installs an update given as "--source", "--target" and "--pid" pairs after the command name. It
 * waits up to two minutes for that process to exit, then swaps the files: the target is renamed to
 * a backup and the source is moved into its place. IO errors are retried for up to two minutes,
 * and a half-done swap restores the backup. On success the new target is started. Each step is
 * appended to a log beside the target. Exit codes are 2 for bad arguments, 1 if the process
 * outlives the wait or the swap fails, and 0 otherwise, even when launching fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Galdanix.ApplicationAudio;

internal static class UpdateInstaller
{
    public const string CommandName = "--apply-update";
    private const string BackupSuffix = ".galdanix-old";
    private const string LogFileName = "galdanix-update.log";
    private static readonly TimeSpan ApplicationExitTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SwapTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    public static int Run(string[] args)
    {
        UpdateOptions options;
        try
        {
            options = ParseOptions(args);
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 2;
        }
        // GetDirectoryName returns null for a root path, so the log then goes to the temp folder.
        var logPath = Path.Combine(Path.GetDirectoryName(options.Target) ?? Path.GetTempPath(), LogFileName);
        Log(logPath, $"start target={options.Target}");
        if (!WaitForApplicationExit(options.ProcessId, logPath))
        {
            Log(logPath, $"application {options.ProcessId} is still running, aborting");
            return 1;
        }
        if (!TrySwap(options, logPath)) return 1;
        Launch(options.Target, logPath);
        return 0;
    }

    private static UpdateOptions ParseOptions(string[] args)
    {
        string? source = null, target = null;
        int? processId = null;
        // Index 0 is the command name; the rest must be name and value pairs. A trailing name with
        // no value throws, and a repeated name keeps its last value.
        for (var i = 1; i < args.Length; i += 2)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            if (value is null) throw new ArgumentException($"Не указано значение параметра {args[i]}");
            switch (args[i])
            {
                case "--source": source = value; break;
                case "--target": target = value; break;
                case "--pid":
                    // Only plain digits are accepted, so signs or spaces are rejected.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedPid))
                        throw new ArgumentException("Некорректный --pid");
                    processId = parsedPid;
                    break;
                default: throw new ArgumentException($"Неизвестный параметр {args[i]}");
            }
        }
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target) || processId is null)
            throw new ArgumentException("Нужны --source, --target и --pid");
        if (!File.Exists(source)) throw new ArgumentException("Файл обновления не найден");
        return new UpdateOptions(Path.GetFullPath(source), Path.GetFullPath(target), processId.Value);
    }

    private static bool WaitForApplicationExit(int processId, string logPath)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process exists, and
            // InvalidOperationException signals the process is gone. Both count as already exited;
            // only a timeout returns false.
            using var process = Process.GetProcessById(processId);
            if (!process.WaitForExit((int)ApplicationExitTimeout.TotalMilliseconds)) return false;
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        Log(logPath, "application exited");
        return true;
    }

    private static bool TrySwap(UpdateOptions options, string logPath)
    {
        var backup = options.Target + BackupSuffix;
        var deadline = DateTime.UtcNow + SwapTimeout;
        for (var attempt = 1; ; attempt++)
        {
            var backedUp = false;
            try
            {
                // A leftover backup would make the rename fail, since File.Move does not overwrite
                // here.
                TryDelete(backup);
                File.Move(options.Target, backup);
                backedUp = true;
                File.Move(options.Source, options.Target);
                // A failed delete is ignored, so the backup may remain until the next update
                // clears it.
                TryDelete(backup);
                Log(logPath, $"swap succeeded on attempt {attempt}");
                return true;
            }
            catch (IOException exception)
            {
                // IO errors, such as a file still held open, are retried until the deadline. The
                // target is restored first if it had already been moved aside.
                if (backedUp) TryRestore(backup, options.Target);
                if (DateTime.UtcNow >= deadline)
                {
                    Log(logPath, $"swap gave up after {attempt} attempts: {exception.Message}");
                    return false;
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                // Access denied is not retried.
                if (backedUp) TryRestore(backup, options.Target);
                Log(logPath, $"swap denied: {exception.Message}");
                return false;
            }
            // A 500 ms pause gives roughly 240 attempts within the two-minute window.
            Thread.Sleep(RetryDelay);
        }
    }

    private static void Launch(string target, string logPath)
    {
        try
        {
            // Runs the file directly without the shell, with no console window, from its own
            // folder.
            var info = new ProcessStartInfo(target)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(target) ?? Environment.CurrentDirectory
            };
            using var process = Process.Start(info);
            // Process.Start can return null without throwing, so that case is logged separately.
            Log(logPath, process is null ? "update installed but process did not start" : "update installed and started");
        }
        catch (Exception exception)
        {
            Log(logPath, $"update installed but could not be started: {exception.Message}");
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void TryRestore(string backup, string target)
    {
        // Restores only when the target is absent, so a newly moved-in file is never replaced by
        // the backup.
        try { if (File.Exists(backup) && !File.Exists(target)) File.Move(backup, target); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void Log(string logPath, string message)
    {
        // Every logging error is swallowed so a failed log write never stops the update;
        // timestamps use local time.
        try
        {
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            File.AppendAllText(logPath, line, Encoding.UTF8);
        }
        catch (Exception) { }
    }

    private sealed record UpdateOptions(string Source, string Target, int ProcessId);
}
