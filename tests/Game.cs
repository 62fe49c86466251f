using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The scripts use singletons and the fixed port 3001: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game in this process, started and played as the start (example/) does it; the lobby stand-in emptied
public abstract class Game : IDisposable
{
    static readonly StringWriter log = new StringWriter();

    static Game()
    {
        // Set once per process: everything written to the console from here on lands in log.
        Console.SetOut(log);
    }

    protected Game()
    {
        // Takes the same lock as Log, so clearing and reading never overlap.
        lock (Console.Out)
            log.GetStringBuilder().Clear();
        // Removes every room the tests publish, so each test starts with an empty lobby list. A
        // delete matches on ip and port only.
        Publish("delete", "127.0.0.1", "3001");
        Publish("delete", "10.1.2.3", "3001");
        Publish("delete", "127.0.0.1", "3002");
    }

    public void Dispose()
    {
        Application.Quit();
    }

    protected static string Log
    {
        get
        {
            lock (Console.Out)
                return log.ToString();
        }
    }

    // A room on the lobby service, as a host publishes or deletes it
    protected static void Publish(string action, string ip, string port, string name = "")
    {
        // Goes through the default web proxy, which WithTheServiceUnreachableNoRoomOpens swaps
        // out. The lan field is always 127.0.0.1.
        using (WebClient web = new WebClient())
            web.UploadValues("http://lobby-host.example/SetLobbyEntries.php", new NameValueCollection { { "action", action }, { "lobbyname", name }, { "ip", ip }, { "lan", "127.0.0.1" }, { "port", port } });
    }

    // A typed line, as the start reads it
    protected static void Type(string line)
    {
        // Program.Do returns "" on success; anything else fails the test with its text.
        Assert.Equal("", Program.Do(line));
    }

    protected static GameObject Find(string name)
    {
        return Engine.Objects.FirstOrDefault(o => o.name == name);
    }

    protected static string Text(string name)
    {
        return Find(name).GetComponent<TMPro.TextMeshProUGUI>().text;
    }

    // Runs frames until done
    protected static void Until(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            // Caps every wait at 20 seconds.
            Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
            // After Application.Quit, no frames are stepped; the loop only waits.
            if (Engine.Running)
                Engine.Step();
            // Gives other threads and the peer process time to work between checks.
            Thread.Sleep(15);
        }
    }

    protected static void Frames(double seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        Until(() => clock.Elapsed.TotalSeconds > seconds);
    }

    protected static void Hosting(string room)
    {
        Type("type RoomName " + room);
        Type("click Lobby CreateRoom");
        // Hosting is done once the LobbyRoom panel exists.
        Until(() => Find("LobbyRoom"));
    }

    // Another player: the start in its own process, driven by typed lines
    protected sealed class Peer : IDisposable
    {
        readonly Process process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        readonly StringBuilder output = new StringBuilder();

        public Peer(params string[] lines)
        {
            // Output arrives on another thread, hence the lock.
            process.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                    output.AppendLine(e.Data);
            };
            process.BeginOutputReadLine();
            foreach (string line in lines)
                Type(line);
        }

        public void Type(string line)
        {
            // Drops earlier output, so Writes and Shows only see what follows this line.
            lock (output)
                output.Clear();
            process.StandardInput.WriteLine(line);
        }

        // Waits for what it writes after the last typed line
        public void Writes(Func<string, bool> wanted)
        {
            Until(() =>
            {
                lock (output)
                    return wanted(output.ToString());
            });
        }

        // Waits until its screen shows what is wanted
        public void Shows(Func<string, bool> wanted)
        {
            int frame = 0;
            Until(() =>
            {
                // Asks for the screen every tenth check. Each "show" clears the output, so wanted
                // must match within one screen dump.
                if (frame++ % 10 == 0)
                    Type("show");
                lock (output)
                    return wanted(output.ToString());
            });
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            // The peer gets 5 seconds to exit once its input is closed, and is then killed.
            if (!process.WaitForExit(5000))
                process.Kill();
        }
    }
}
