// Starts the server stand-in and the program as the README does, on free loopback ports and a fresh
// HOME, and drives the player through its stdin commands.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class Proc : IDisposable
{
    public static readonly string Root = Up(AppContext.BaseDirectory);
    private readonly List<string> lines = new();
    protected readonly Process process;

    protected Proc(string project, string dll, IEnumerable<string> args, string home = null, string serverUrl = null)
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(Root, project, "bin", configuration, "net10.0", dll));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (home != null) info.Environment["HOME"] = home;
        if (serverUrl != null) info.Environment["SERVER_URL"] = serverUrl;
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        process = Process.Start(info);
        DataReceivedEventHandler read = (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.OutputDataReceived += read;
        process.ErrorDataReceived += read;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (lines) return string.Join("\n", lines); } }

    public void WaitFor(string text, double seconds = 15)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !Output.Contains(text); Thread.Sleep(50))
            Assert.True(DateTime.Now < end, $"'{text}' not seen in:\n{Output}");
    }

    public bool Exits(double seconds = 10) => process.WaitForExit(TimeSpan.FromSeconds(seconds));

    public virtual void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Up(string folder) => File.Exists(Path.Combine(folder, "Launcher.slnx")) ? folder : Up(Path.GetDirectoryName(folder.TrimEnd('/')));
}

/// <summary>The server stand-in with the sample content; without a launcher version its status answers 503.</summary>
public sealed class Server : Proc
{
    private static readonly HttpClient client = new();

    public Server(string launcherVersion = "Beta 1.2", int port = 0) : this(port == 0 ? FreePort() : port, launcherVersion) { }

    private Server(int port, string launcherVersion)
        : base("stubs/LauncherServer", "LauncherServer.dll", new[] { "--content", Path.Combine(Root, "stubs/LauncherServer/content"), "--urls", Url(port) }
            .Concat(launcherVersion == null ? new string[0] : new[] { "--launcher-version", launcherVersion }))
    {
        Address = Url(port);
        WaitFor("Now listening on");
    }

    public string Address { get; }

    /// <summary>A test's own request to the server, such as an account made beforehand.</summary>
    public string Send(HttpMethod method, string path, string json) =>
        client.Send(new HttpRequestMessage(method, Address + path) { Content = new StringContent(json, null, "application/json") }).Content.ReadAsStringAsync().Result;

    public static string Url(int port) => $"http://127.0.0.1:{port}";

    public string CreateAccount(string username, string password)
    {
        var hashCode = AccountManager.GenerateHashCode(username, password);
        Send(HttpMethod.Post, "/api/Accounts/create", $"{{\"username\":\"{username}\",\"password\":\"{password}\",\"hashCode\":\"{hashCode}\"}}");
        return hashCode;
    }

    public void AddFriend(string username, string hashCode, string friendUsername) =>
        Send(HttpMethod.Post, "/api/Friends/add", $"{{\"accountUsername\":\"{username}\",\"accountHashCode\":\"{hashCode}\",\"friendUsername\":\"{friendUsername}\"}}");
}

public sealed class Launcher : Proc
{
    public Launcher(string serverUrl, string home, params string[] args) : base("host", "Host.dll", args, home, serverUrl) { }

    /// <summary>A fresh HOME; the launcher's data folder is under it.</summary>
    public static string NewHome() => Directory.CreateTempSubdirectory("launcher-home").FullName;

    public static string Data(string home, params string[] path) =>
        Path.Combine(new[] { home, ".config", "unity3d", "DefaultCompany", "Launcher" }.Concat(path).ToArray());

    /// <summary>A version folder, as an extracted archive leaves it.</summary>
    public static void Install(string home, string game, string version) =>
        Directory.CreateDirectory(Data(home, game, $"{game} {version}"));

    /// <summary>The catalogue and images that an earlier start online leaves in the data folder.</summary>
    public static void Cache(string home)
    {
        var content = Path.Combine(Root, "stubs/LauncherServer/content");
        foreach (var file in Directory.GetFiles(content, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".png") || f.EndsWith(".json")))
        {
            var copy = Data(home, Path.GetRelativePath(content, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    /// <summary>A launch request sent to the launcher's TCP port.</summary>
    public static void Tcp(string message)
    {
        using var client = new TcpClient("127.0.0.1", 5000);
        client.GetStream().Write(System.Text.Encoding.UTF8.GetBytes(message));
    }

    public static string SavedHashCode(string home) => File.ReadAllText(Directory.GetFiles(home, "*hash_code*").Single());

    public string LogIn(string username, string password)
    {
        Loaded();
        Send("click ProfileButton", "wait 0.5", "click NotConnected/Login", $"type Login/Username {username}", $"type Login/Password {password}", "click Login/Submit");
        return WaitScreen(s => s.Contains("Connected\n"));
    }

    public void Send(params string[] commands)
    {
        foreach (var command in commands) process.StandardInput.WriteLine(command);
    }

    public string Screen()
    {
        var shown = Regex.Matches(Output, "== end ==").Count;
        Send("screen");
        for (var end = DateTime.Now.AddSeconds(15); Regex.Matches(Output, "== end ==").Count == shown; Thread.Sleep(20))
            Assert.True(DateTime.Now < end, "no screen in:\n" + Output);
        var output = Output;
        var last = output.LastIndexOf("== screen", StringComparison.Ordinal);
        return output.Substring(last, output.IndexOf("== end ==", last, StringComparison.Ordinal) - last);
    }

    public string WaitScreen(Func<string, bool> ready, double seconds = 15)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(100))
        {
            var screen = Screen();
            if (ready(screen)) return screen;
            Assert.True(DateTime.Now < end, "screen not as awaited:\n" + screen + "\nafter:\n" + Output);
        }
    }

    /// <summary>The screen once the loading screen's image is hidden.</summary>
    public string Loaded() => WaitScreen(s => Regex.IsMatch(s, @"Loading \| image .* disabled"));

    public override void Dispose()
    {
        base.Dispose();
        Thread.Sleep(100);
    }

    /// <summary>The lines of the object that holds the line showing `text`, with its subtree.</summary>
    public static string Block(string screen, string text)
    {
        var lines = screen.Split('\n').ToList();
        var at = lines.FindIndex(l => l.Contains(text));
        Assert.True(at >= 0, $"'{text}' not shown:\n{screen}");
        var parent = lines.FindLastIndex(at, l => Indent(l) < Indent(lines[at]));
        return string.Join("\n", lines.Skip(parent).Take(1).Concat(lines.Skip(parent + 1).TakeWhile(l => Indent(l) > Indent(lines[parent]))));
    }

    /// <summary>The `#id` of the first object named `name`, inside the object that holds the line showing `text`.</summary>
    public static string Id(string screen, string name, string text = null)
    {
        var line = Line(text == null ? screen : Block(screen, text), name);
        Assert.True(line != null, $"no '{name}' near '{text}':\n{screen}");
        return line.Trim().Split(' ')[0];
    }

    /// <summary>The line of the first object named `name`, or null when none is on screen.</summary>
    public static string Line(string screen, string name) =>
        screen.Split('\n').FirstOrDefault(l => Regex.IsMatch(l, $@"^\s*#\d+ {Regex.Escape(name)}( \||$)"));

    /// <summary>The action buttons that the entry or popup holding `text` shows, in their order.</summary>
    public static string Buttons(string screen, string text) =>
        string.Join(" ", Regex.Matches(Block(screen, text), @"#\d+ (\w+) \| button").Select(m => m.Groups[1].Value));

    private static int Indent(string line) => line.Length - line.TrimStart().Length;
}

/// <summary>Builds a scene of host/ inside the test process, with a fresh HOME and no server, for the
/// rules that no player command reaches.</summary>
public static class InProcess
{
    public static string Load(string scene, string home = null)
    {
        home ??= Launcher.NewHome();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("SERVER_URL", Server.Url(Proc.FreePort()));
        Scenes.Register();
        UnityEngine.Player.Load(scene);
        return home;
    }

    /// <summary>What the engine prints while the action runs.</summary>
    public static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}
