// Stand-in for the Caih object store (not reachable here): keeps objects as files under a folder.
// POST / (multipart: key, file, other fields kept as metadata beside the object), GET /{key}, 404 for an
// unknown key; started with --CallbackUrl, it posts {key, size, mimeType, tenant} there after each upload.
// A POST (form field Authorization) or GET (header Authorization) answers 403 unless the Authorization is
// `expiry:HMAC-SHA256(key:expiry)` under the --Secret it shares with the program, and its expiry has not passed.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var root = Path.GetFullPath(app.Configuration["Root"] ?? Path.Combine(Path.GetTempPath(), "oss-objects"));
var callbackUrl = app.Configuration["CallbackUrl"];
var secret = Encoding.UTF8.GetBytes(app.Configuration["Secret"]);
var http = new HttpClient();

string PathOf(string key)
{
    var path = Path.GetFullPath(Path.Combine(root, key));
    return path.StartsWith(root + Path.DirectorySeparatorChar) ? path : null;
}

bool Authorized(string key, string authorization)
{
    var parts = authorization.Split(':', 2);
    return parts.Length == 2 && long.TryParse(parts[0], out var expiry) && expiry > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        && parts[1] == Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(key + ":" + parts[0])));
}

app.MapPost("/", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    var path = PathOf(form["key"].ToString());
    if (file == null || path == null)
    {
        return Results.BadRequest();
    }
    if (!Authorized(form["key"].ToString(), form["Authorization"].ToString()))
    {
        return Results.StatusCode(403);
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    using (var stream = File.Create(path))
    {
        await file.CopyToAsync(stream);
    }
    var metadata = form.Where(f => f.Key != "key").ToDictionary(f => f.Key, f => f.Value.ToString());
    await File.WriteAllTextAsync(path + ".meta.json", JsonSerializer.Serialize(metadata));
    if (!string.IsNullOrEmpty(callbackUrl))
    {
        await http.PostAsJsonAsync(callbackUrl, new { key = form["key"].ToString(), size = file.Length, mimeType = file.ContentType, tenant = form["x-oss-meta-tenant"].ToString() });
    }
    return Results.Ok();
});

app.MapGet("/{**key}", (string key, HttpRequest request) =>
{
    if (!Authorized(key, request.Headers.Authorization.ToString()))
    {
        return Results.StatusCode(403);
    }
    var path = PathOf(key);
    return path != null && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();
