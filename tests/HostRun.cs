using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the built host (GroupHUD.Host.dll beside the tests) as a player would, with its own
// config folder, and hands back what it printed.
public sealed class HostRun : IDisposable
{
    public const string Cfg = "zalvabex.grouphud.cfg";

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

    // Plays one script per player at once: the first host is the server, the others join it on a
    // free port. Each script starts when all are connected; a networked wait takes real time.
    public static string[] Play(params (string name, string script, string cfg)[] players)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string address = "127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var runs = new List<(HostRun h, Process p, StringBuilder head)>();
        try
        {
            foreach (var (name, _, cfg) in players)
            {
                var h = new HostRun();
                if (cfg != null) h.Write(Cfg, cfg);
                Process p = Start(name, h.Config, runs.Count == 0 ? "--server" : "--connect", address);
                var head = new StringBuilder();
                for (string l = ""; l != null && !l.StartsWith("[net] "); head.AppendLine(l)) l = p.StandardOutput.ReadLine();
                runs.Add((h, p, head));
            }
            var rest = runs.Select(r => r.p.StandardOutput.ReadToEndAsync()).ToArray();
            for (int i = 0; i < runs.Count; i++)
            {
                runs[i].p.StandardInput.Write(players[i].script.Trim() + "\nquit\n");
                runs[i].p.StandardInput.Close();
            }
            foreach (var r in runs) if (!r.p.WaitForExit(120000)) r.p.Kill(true);
            return runs.Select((r, i) => r.head + rest[i].Result).ToArray();
        }
        finally { foreach (var r in runs) { r.p.Dispose(); r.h.Dispose(); } }
    }
}
