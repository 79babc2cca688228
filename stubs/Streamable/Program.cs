// Stand-in for the Streamable service, for tests and tries on this machine; it is not the real
// service. It signs in the accounts of <data folder>/accounts.json, lists their videos and serves
// their files from that folder, over HTTPS on localhost with a self-signed certificate written as PEM.
// Start: dotnet run --project stubs/Streamable -- <data folder> <port>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

string dataFolder = Path.GetFullPath(args[0]);
int port = int.Parse(args[1]);
var accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "accounts.json"))).AsArray();
var sessions = new ConcurrentDictionary<string, JsonNode>();

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
string certificateFile = Path.Combine(Path.GetTempPath(), $"streamable-{port}.pem");
File.WriteAllText(certificateFile, certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/check", (Credentials credentials, HttpContext context) =>
{
    var account = accounts.FirstOrDefault(account => !string.IsNullOrEmpty(credentials.Password)
        && credentials.Password == (string)account["password"]
        && (credentials.Username == (string)account["user_name"] || credentials.Username == (string)account["email"]));

    if (account == null)
    {
        return Results.Json(new { error = "invalid_credentials", message = "The username or password you entered is incorrect." });
    }

    string session = Guid.NewGuid().ToString("N");
    sessions[session] = account;
    context.Response.Cookies.Append("session", session);
    return Results.Json(new { user_name = (string)account["user_name"], email = (string)account["email"] });
});

app.MapGet("/videos", (HttpContext context, string sort, string sortd, int count, int page) =>
{
    if (!sessions.TryGetValue(context.Request.Cookies["session"] ?? "", out var account))
    {
        return Results.Unauthorized();
    }

    var videos = account["videos"].AsArray();
    var sorted = sortd.Equals("DESC", StringComparison.OrdinalIgnoreCase)
        ? videos.OrderByDescending(video => video[sort]?.ToString(), StringComparer.Ordinal)
        : videos.OrderBy(video => video[sort]?.ToString(), StringComparer.Ordinal);

    return Results.Json(new JsonObject { ["videos"] = new JsonArray(sorted.Skip((page - 1) * count).Take(count).Select(Describe).ToArray()) });
});

app.MapGet("/files/{name}", (string name) => Results.File(Path.Combine(dataFolder, name), "video/mp4"));

await app.StartAsync();
Console.WriteLine($"Streamable stand-in on https://localhost:{port}, certificate: {certificateFile}");
await app.WaitForShutdownAsync();

JsonNode Describe(JsonNode video)
{
    var mp4 = new JsonObject
    {
        ["url"] = $"//localhost:{port}/files/{video["file"]}",
        ["size"] = new FileInfo(Path.Combine(dataFolder, (string)video["file"])).Length
    };

    foreach (string field in new[] { "audio_channels", "bitrate", "width", "height", "framerate", "duration" })
    {
        mp4[field] = video[field]?.DeepClone();
    }

    return new JsonObject { ["title"] = video["title"]?.DeepClone(), ["files"] = new JsonObject { ["mp4"] = mp4 } };
}

/// <summary>
/// The body of POST /check.
/// </summary>
record Credentials(string Username, string Password);
