// Stand-in for the Docker engine: serves the few engine API calls EvreNia makes; runs nothing.
//
// Usage: dotnet run --project stubs/DockerEngine -- /tmp/evrenia-docker.sock
// then point the client at it with DOCKER_HOST=unix:///tmp/evrenia-docker.sock.
//
// Images and containers live in memory only. A container's life is a state, not a process:
// created -> running (start) -> exited (stop), with RFC3339 start and finish times. Nothing runs,
// so the running container has no Pid (0). The container's log is the lines the stand-in records
// over that life ("created from", "started", "stopped").
//
// Choices:
// - Exit code of a stop: 143 (128 + SIGTERM), because nothing is there to catch the stop signal.
//   A forced remove of a running container records 137 (128 + SIGKILL) before removing it.
// - Logs framing: DockerProcess reads the logs through Docker.DotNet's GetContainerLogsAsync
//   overload that returns the raw response Stream (marked obsolete because it does not
//   demultiplex) and feeds it to a StreamReader. The stand-in therefore always sends the raw
//   stream, plain UTF-8 lines ending in "\n", as the engine does for a container created with a
//   TTY, even when the create body had Tty false. A real engine would put an 8-byte frame header
//   (stream, 0, 0, 0, big-endian length) before each chunk of a non-TTY container's logs.
// - Logs with follow stay open, for a created container too, until the container has exited or
//   is removed (the backlog is written first), or until the client goes away.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Server.Kestrel.Core;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: DockerEngine <unix socket path>");
    return 2;
}
string socketPath = Path.GetFullPath(args[0]);
if (File.Exists(socketPath))
{
    File.Delete(socketPath);
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.ListenUnixSocket(socketPath, o => o.Protocols = HttpProtocols.Http1));
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var gate = new object();
var images = new Dictionary<string, Image>();          // by reference, e.g. "nginx:latest"
var containers = new Dictionary<string, Container>();  // by full id

// Docker.DotNet may prefix every path with an API version (/v1.44/...); accept it or none.
var versionPrefix = new Regex(@"^/v\d+(\.\d+)*(?=/)");
app.Use((ctx, next) =>
{
    ctx.Request.Path = versionPrefix.Replace(ctx.Request.Path.Value ?? "", "");
    return next(ctx);
});
app.UseRouting();

app.MapPost("/images/create", async (HttpContext ctx, string fromImage, string tag) =>
{
    if (string.IsNullOrEmpty(fromImage))
    {
        return Error(400, "only pulls (fromImage) are served by this stand-in");
    }
    string reference = HasTag(fromImage) ? fromImage : fromImage + ":" + (string.IsNullOrEmpty(tag) ? "latest" : tag);
    bool added;
    lock (gate)
    {
        added = images.TryAdd(reference, new Image { Id = NewId(), Reference = reference });
    }
    // The engine answers a pull with a stream of JSON progress messages, one per line; nothing is downloaded.
    ctx.Response.ContentType = "application/json";
    string done = (added ? "Downloaded newer image for " : "Image is up to date for ") + reference;
    foreach (string status in new[] { "Pulling " + reference, "Status: " + done })
    {
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(new { status }) + "\n");
    }
    return Results.Empty;
});

app.MapDelete("/images/{**name}", (HttpRequest request, string name) =>
{
    lock (gate)
    {
        var image = FindImage(name);
        if (image == null)
        {
            return Error(404, "No such image: " + name);
        }
        var user = containers.Values.FirstOrDefault(c => c.ImageId == image.Id);
        if (user != null && !Flag(request, "force"))
        {
            return Error(409, $"conflict: unable to delete {image.Reference} (must be forced) - image is being used by container {user.Id[..12]}");
        }
        images.Remove(image.Reference);
        return Results.Json(new[]
        {
            new Dictionary<string, string> { ["Untagged"] = image.Reference },
            new Dictionary<string, string> { ["Deleted"] = "sha256:" + image.Id }
        });
    }
});

app.MapPost("/containers/create", (CreateBody body, string name) =>
{
    if (string.IsNullOrEmpty(body.Image))
    {
        return Error(400, "no image given in the container config");
    }
    lock (gate)
    {
        var image = FindImage(body.Image);
        if (image == null)
        {
            return Error(404, "No such image: " + Normalize(body.Image));
        }
        string id = NewId();
        string fullName = "/" + (string.IsNullOrEmpty(name) ? "evrenia_" + id[..12] : name.TrimStart('/'));
        if (containers.Values.Any(c => c.Name == fullName))
        {
            return Error(409, $"Conflict. The container name \"{fullName}\" is already in use");
        }
        var c = new Container
        {
            Id = id, Name = fullName, ImageName = body.Image, ImageId = image.Id, Env = body.Env ?? new List<string>(),
            Tty = body.Tty == true, Memory = body.HostConfig?.Memory ?? 0
        };
        c.Record($"container {id[..12]} created from {body.Image}");
        containers[id] = c;
        return Results.Json(new { Id = id, Warnings = Array.Empty<string>() }, statusCode: 201);
    }
});

app.MapPost("/containers/{id}/start", (string id) => WithContainer(id, c =>
{
    if (c.Status == "running")
    {
        return Results.StatusCode(304);
    }
    c.Status = "running";
    c.ExitCode = 0;
    c.StartedAt = DateTime.UtcNow;
    c.Record($"container {c.Id[..12]} started");
    return Results.NoContent();
}));

app.MapPost("/containers/{id}/stop", (string id) => WithContainer(id, c =>
{
    if (c.Status != "running")
    {
        return Results.StatusCode(304);
    }
    c.Exit(143, "stopped");
    return Results.NoContent();
}));

// The fields DockerProcess reads (State, Name, HostConfig.Memory) and the ones that tell the container apart.
app.MapGet("/containers/{id}/json", (string id) => WithContainer(id, c => Results.Json(new
{
    Id = c.Id, Created = Rfc3339(c.Created), Path = "", Args = Array.Empty<string>(),
    State = new
    {
        Status = c.Status, Running = c.Status == "running", Paused = false, Restarting = false,
        OOMKilled = false, Dead = false, Pid = 0, ExitCode = c.ExitCode, Error = "",
        StartedAt = Rfc3339(c.StartedAt), FinishedAt = Rfc3339(c.FinishedAt)
    },
    Image = "sha256:" + c.ImageId, Name = c.Name, RestartCount = 0, Platform = "linux",
    HostConfig = new { Memory = c.Memory },
    Config = new { Image = c.ImageName, Env = c.Env, Tty = c.Tty }
})));

app.MapDelete("/containers/{id}", (HttpRequest request, string id) => WithContainer(id, c =>
{
    if (c.Status == "running")
    {
        if (!Flag(request, "force"))
        {
            return Error(409, $"cannot remove container \"{c.Name}\": container is running: stop it first or force the removal");
        }
        c.Exit(137, "killed");
    }
    containers.Remove(c.Id);
    c.Removed = true;
    c.Record($"container {c.Id[..12]} removed");
    return Results.NoContent();
}));

// Serves follow, stdout and stderr (what DockerProcess asks for); since, until, tail and timestamps are ignored.
app.MapGet("/containers/{id}/logs", async (HttpContext ctx, string id) =>
{
    bool follow = Flag(ctx.Request, "follow"), stdout = Flag(ctx.Request, "stdout");
    Container c;
    lock (gate)
    {
        c = FindContainer(id);
    }
    if (c == null)
    {
        return Error(404, "No such container: " + id);
    }
    if (!stdout && !Flag(ctx.Request, "stderr"))
    {
        return Error(400, "you must choose at least one stream");
    }
    ctx.Response.ContentType = "text/plain; charset=utf-8";
    await ctx.Response.StartAsync();
    int next = 0;
    bool done = false;
    while (!done && !ctx.RequestAborted.IsCancellationRequested)
    {
        string text;
        Task changed;
        lock (gate)
        {
            text = string.Concat(c.Log.Skip(next).Select(line => line + "\n"));
            next = c.Log.Count;
            done = !follow || c.Removed || c.Status == "exited";
            changed = c.Changed.Task;
        }
        // Every recorded line counts as the container's stdout; a stderr-only request gets none.
        if (stdout && text.Length > 0)
        {
            await ctx.Response.WriteAsync(text);
            await ctx.Response.Body.FlushAsync();
        }
        if (!done)
        {
            await Task.WhenAny(changed, Task.Delay(Timeout.Infinite, ctx.RequestAborted));
        }
    }
    return Results.Empty;
});

app.MapFallback((HttpContext ctx) => Error(404, $"page not found: {ctx.Request.Method} {ctx.Request.Path}"));

app.Run();
return 0;

// Runs an action on a container under the lock, or answers 404 for an unknown one.
IResult WithContainer(string id, Func<Container, IResult> action)
{
    lock (gate)
    {
        var c = FindContainer(id);
        return c == null ? Error(404, "No such container: " + id) : action(c);
    }
}

// A container is found by full id, a unique id prefix, or its name (with or without the leading '/').
Container FindContainer(string key)
{
    var byPrefix = containers.Values.Where(x => x.Id.StartsWith(key, StringComparison.Ordinal)).Take(2).ToList();
    return containers.GetValueOrDefault(key) ?? containers.Values.FirstOrDefault(x => x.Name == "/" + key.TrimStart('/'))
        ?? (byPrefix.Count == 1 ? byPrefix[0] : null);
}

// An image is found by reference (a missing tag means "latest") or by its full id, with or without "sha256:".
Image FindImage(string key) =>
    images.GetValueOrDefault(Normalize(key)) ?? images.Values.FirstOrDefault(i => "sha256:" + i.Id == key || i.Id == key);

static bool HasTag(string name) => name.Contains('@') || name.IndexOf(':', name.LastIndexOf('/') + 1) >= 0;

static string Normalize(string name) => HasTag(name) ? name : name + ":latest";

static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

// Docker.DotNet sends query booleans as 1 and 0; "true" and "false" are taken too.
static bool Flag(HttpRequest request, string name) =>
    request.Query[name].ToString() is "1" or "true" or "True";

static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

// Unset times are the zero time, as the engine reports them.
static string Rfc3339(DateTime? t) =>
    t.HasValue ? t.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'") : "0001-01-01T00:00:00Z";

// The part of Docker.DotNet's CreateContainerParameters that the stand-in keeps; the rest is ignored.
record CreateBody(string Image, List<string> Env, bool? Tty, HostConfigBody HostConfig);

record HostConfigBody(long? Memory);

class Image
{
    public string Id, Reference;
}

class Container
{
    public string Id, Name, ImageName, ImageId;
    public List<string> Env;
    public bool Tty, Removed;
    public long Memory, ExitCode;
    public string Status = "created";
    public DateTime Created = DateTime.UtcNow;
    public DateTime? StartedAt, FinishedAt;
    public List<string> Log = new List<string>();
    // Completed and replaced on every recorded line, so that following readers wake up.
    public TaskCompletionSource Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Exit(long code, string how)
    {
        Status = "exited";
        ExitCode = code;
        FinishedAt = DateTime.UtcNow;
        Record($"container {Id[..12]} {how} (exit code {code})");
    }

    public void Record(string line)
    {
        Log.Add(line);
        var old = Changed;
        Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        old.SetResult();
    }
}
