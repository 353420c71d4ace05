using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the built host (GroupHUD.Host.dll beside the tests) as a player would, with its own
// config folder, and hands back what it printed.
public sealed class HostRun : IDisposable
{
    public readonly string Config = Directory.CreateTempSubdirectory("ghud-").FullName;

    public void Dispose() { Directory.Delete(Config, true); }

    public string File(string name) { return Path.Combine(Config, name); }

    public void Write(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File(name)));
        System.IO.File.WriteAllText(File(name), text);
    }

    // A running host; several can run side by side (multi-player tests).
    public static Process Start(string name, string config, params string[] more)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "GroupHUD.Host.dll"), "--name", name, "--config", config })
            psi.ArgumentList.Add(a);
        foreach (string a in more) psi.ArgumentList.Add(a);
        return Process.Start(psi);
    }

    // Pipes the script (then quit) into one host and returns its output once it has exited.
    public string Run(string script, string name = "Ann", int timeoutSeconds = 60)
    {
        using Process p = Start(name, Config);
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(script.Trim() + "\nquit\n");
        p.StandardInput.Close();
        if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(true); throw new TimeoutException(output.IsCompleted ? output.Result : "no output"); }
        Assert.Equal(0, p.ExitCode);
        return output.Result;
    }
}
