/*
 * Sets up the test process and offers helpers. A module initializer points HOME, XDG_DATA_HOME and
 * XDG_CONFIG_HOME at folders under one temp Root before any test code reads them. It also puts
 * first on PATH an xdg-open script that logs each path it gets. BuildAvaloniaApp configures
 * headless Avalonia with Skia. The helpers create photo folders, pick a port, write a config and
 * start MainViewModel, poll while pumping the UI dispatcher, and simulate clicks. They also build
 * zip payloads and send raw HTTP requests that carry a pin header, returning status and body.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using MelvoBex.Models;
using MelvoBex.ViewModels;

[assembly: AvaloniaTestApplication(typeof(MelvoBex.Tests.TestEnv))]
// Config, history and the discovery port are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoBex.Tests;

/// <summary>
/// Points home, app data and config at a temp folder before any test runs, and puts a stand-in
/// xdg-open on PATH that records what the program asks the system to open.
/// </summary>
public static class TestEnv
{
    /// <summary>
    /// Created once per process; every redirected folder and opened.txt live beneath it.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("melvobex-tests-").FullName;
    private static readonly string OpenedFile = Path.Combine(Root, "opened.txt");

    [ModuleInitializer]
    internal static void Init()
    {
        // Each folder is created before its variable points at it.
        foreach (var (name, dir) in new[] { ("HOME", "home"), ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
        {
            Directory.CreateDirectory(Path.Combine(Root, dir));
            Environment.SetEnvironmentVariable(name, Path.Combine(Root, dir));
        }
        Directory.CreateDirectory(Path.Combine(Root, "home", "Documents"));
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        var opener = Path.Combine(bin, "xdg-open");
        // The script appends its first argument as one line, so each open request becomes one
        // entry that Opened reads back.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{OpenedFile}'\n");
        // Without the execute bit the script could not be run from PATH.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepended so this script is found before any system xdg-open.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Removes the receive history, which may not exist yet when a test runs first.</summary>
    public static void DeleteHistory()
    {
        var dir = Path.Combine(Root, "data", "MelvoBex");
        // Only the history file is removed; File.Delete does not throw when the file is already
        // gone.
        if (Directory.Exists(dir)) File.Delete(Path.Combine(dir, "receive-history.json"));
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("melvobex-root-").FullName;

    /// <summary>Creates dir (relative to root) with the given photo files, as real PNGs.</summary>
    public static string AddObject(string root, string dir, int photos = 1)
    {
        var full = Directory.CreateDirectory(Path.Combine(root, dir)).FullName;
        for (var i = 1; i <= photos; i++)
            File.WriteAllBytes(Path.Combine(full, $"foto_{i:00}.png"), Png);
        return full;
    }

    /// <summary>A 1×1 PNG.</summary>
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is read back and released for the view
        // model to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WriteConfig(object config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppConfig.ConfigPath)!);
        File.WriteAllText(AppConfig.ConfigPath, JsonSerializer.Serialize(config));
    }

    /// <summary>Starts the view model as the app does, on a saved config with the given root.</summary>
    public static MainViewModel StartViewModel(string root, int port)
    {
        // The PIN matches the default pin of SendAsync, so requests pass unless a test overrides
        // it.
        WriteConfig(new { alias = "Test-PC", pin = "424242", port, rootDir = root });
        var vm = new MainViewModel();
        // Runs work the constructor posted to the UI thread, so the view model has settled before
        // tests use it.
        Dispatcher.UIThread.RunJobs();
        return vm;
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Up to 250 tries at 20 ms, about five seconds, pumping the dispatcher each time because
        // awaited work posts back to the UI thread.
        for (var i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(condition());
    }

    public static void ResetOpened() => File.Delete(OpenedFile);

    public static string[] Opened() => File.Exists(OpenedFile) ? File.ReadAllLines(OpenedFile) : [];

    public static void Click(Window window, Control control)
    {
        // Aims at the control's centre in window coordinates; .Value throws if the control is not
        // in that window's tree.
        var p = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
    }

    public static byte[] Zip(params string[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream readable, and the archive must be disposed first so its
        // directory is written before ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var name in entries)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write("x");
            }
        }
        return ms.ToArray();
    }

    /// <summary>Plain HTTP/1.1 over a socket, so requests can carry any header, even a false length.</summary>
    public static async Task<(int Status, string Body)> SendAsync(
        int port, string method, string path, byte[]? body = null, string? pin = "424242", params string[] headers)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(Head(method, path, body?.Length, pin, headers));
        if (body != null)
            await stream.WriteAsync(body);
        // ReadToEndAsync returns only once the server closes the connection.
        return Parse(await new StreamReader(stream).ReadToEndAsync());
    }

    public static byte[] Head(string method, string path, int? length, string? pin, params string[] headers)
    {
        var sb = new StringBuilder($"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n");
        // A null pin leaves the header out entirely.
        if (pin != null) sb.Append($"X-TalteTro-Pin: {pin}\r\n");
        foreach (var h in headers) sb.Append(h).Append("\r\n");
        if (length != null) sb.Append($"Content-Length: {length}\r\n");
        // The empty line ends the header block.
        return Encoding.ASCII.GetBytes(sb.Append("\r\n").ToString());
    }

    public static (int Status, string Body) Parse(string response) =>
        (int.Parse(response.Split(' ')[1]), response[(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..]);
}
