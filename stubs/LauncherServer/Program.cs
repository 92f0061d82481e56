// Stand-in for the launcher's web server and for the bug-report webhook, on loopback only:
//   dotnet run --project stubs/LauncherServer -- --content <folder> --launcher-version "<version>" --urls http://127.0.0.1:5080
// It serves the files of the content folder and keeps accounts and friends in memory. Without
// --launcher-version it has no launcher version to compare with, and status answers 503.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var content = builder.Configuration["content"] ?? Path.Combine(builder.Environment.ContentRootPath, "content");
var launcherVersion = builder.Configuration["launcher-version"];
var app = builder.Build();

var hashCodes = new Dictionary<string, string>();          // username -> hash code
var friends = new Dictionary<string, HashSet<string>>();   // username -> friends' usernames

app.MapGet("/api/DarkLauncher/ping", () => Results.Ok());

app.MapGet("/api/DarkLauncher/download/{subdir}/{fileName}", (string subdir, string fileName) =>
{
    var path = Path.GetFullPath(Path.Combine(content, subdir, fileName));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.MapGet("/api/DarkLauncher/status/{version}", (string version) =>
    launcherVersion == null ? Results.StatusCode(503) : Results.Json(new { success = version == launcherVersion }));

app.MapPost("/api/Accounts/create", async (HttpRequest request) =>
{
    var body = await request.ReadFromJsonAsync<AccountRequest>();
    lock (hashCodes) return Results.Json(new { status = hashCodes.TryAdd(body.username, body.hashCode) });
});

app.MapGet("/api/Accounts/get/{hashCode}", (string hashCode) =>
{
    lock (hashCodes)
    {
        var username = hashCodes.FirstOrDefault(a => a.Value == hashCode).Key;
        return Results.Json(new { data = username == null ? null : new { username, hash_code = hashCode } });
    }
});

app.MapPost("/api/Friends/add", async (HttpRequest request) => Results.Json(new { status = ChangeFriend(await request.ReadFromJsonAsync<FriendRequest>(), true) }));

app.MapDelete("/api/Friends/remove", async (HttpRequest request) => Results.Json(new { status = ChangeFriend(await request.ReadFromJsonAsync<FriendRequest>(), false) }));

app.MapGet("/api/Friends/get/{username}", (string username) =>
{
    lock (hashCodes) return Results.Json(new { data = friends.TryGetValue(username, out var list) ? list.ToArray() : Array.Empty<string>() });
});

app.MapPost("/api/webhooks/{id}/{token}", async (HttpRequest request) =>
{
    var payload = await JsonNode.ParseAsync(request.Body);
    foreach (var embed in payload["embeds"].AsArray())
    {
        Console.WriteLine($"[Webhook] {embed["title"]}");
        foreach (var field in embed["fields"].AsArray()) Console.WriteLine($"[Webhook] {field["name"]}: {field["value"]}");
        Console.WriteLine($"[Webhook] {embed["footer"]?["text"]}");
    }
    return Results.NoContent();
});

app.Run();

// Adds or removes a friend when the hash code is the account's and the friend has an account.
bool ChangeFriend(FriendRequest request, bool add)
{
    lock (hashCodes)
    {
        if (!hashCodes.TryGetValue(request.accountUsername ?? "", out var hashCode) || hashCode != request.accountHashCode
            || !hashCodes.ContainsKey(request.friendUsername ?? "")) return false;
        if (!friends.TryGetValue(request.accountUsername, out var list)) friends[request.accountUsername] = list = new HashSet<string>();
        return add ? list.Add(request.friendUsername) : list.Remove(request.friendUsername);
    }
}

record AccountRequest(string username, string password, string hashCode);

record FriendRequest(string accountUsername, string accountHashCode, string friendUsername);
