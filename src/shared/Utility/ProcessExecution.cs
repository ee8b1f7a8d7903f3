using System.Diagnostics;

namespace Shared.Utility;

public static class ProcessExecution
{
    /// <summary>
    ///     Runs a program and returns its standard output (trimmed).
    /// </summary>
    /// <param name="filePath">Program to run when <paramref name="processStartInfo" /> is null.</param>
    /// <param name="args">Arguments used when <paramref name="processStartInfo" /> is null.</param>
    /// <param name="processStartInfo">How to start the program (e.g. through an interpreter), or null.</param>
    /// <param name="timeout">Milliseconds to wait for the program to end.</param>
    /// <exception cref="TimeoutException">The program did not end in time; it has been killed.</exception>
    public static string RunProcessAndGetOutput(string filePath, string args, ProcessStartInfo processStartInfo, int timeout)
    {
        var startInfo = processStartInfo ?? new ProcessStartInfo(filePath, args ?? string.Empty);
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.CreateNoWindow = true;

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Could not start '{startInfo.FileName}'.");
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(timeout))
        {
            process.Kill(true);
            throw new TimeoutException($"'{startInfo.FileName}' did not finish within {timeout} ms.");
        }

        return output.GetAwaiter().GetResult().Trim();
    }
}
