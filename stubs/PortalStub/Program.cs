// A stand-in for the accounting portal's HTTP API, for running and testing the WeldeRia.MK.Portal
// library here, where the real portal can't be had. It listens on http://localhost:55557 and keeps
// all its state as files under the folder DATA, so a person or a test can read what a call did.
// Its sign-in is a stand-in too: it knows one user, and the licence routes always refuse.
// Start: dotnet run --project stubs/PortalStub -- DATA USER PASSWORD
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

if (args.Length != 3)
{
    Console.Error.WriteLine("Użycie: PortalStub DATA USER PASSWORD");
    return 1;
}

var data = Directory.CreateDirectory(args[0]).FullName;
string user = args[1], password = args[2];
var tokens = new ConcurrentDictionary<string, bool>();
var utf8 = new UTF8Encoding(false);
const string YearHeader = "vnd.welderia.company-setting.year";

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://localhost:55557");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

// Every route but sign-in needs a token that this stand-in issued.
app.Use(async (context, next) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!context.Request.Path.StartsWithSegments("/api/authentication-tokens")
        && !(authorization.StartsWith("Bearer ") && tokens.ContainsKey(authorization["Bearer ".Length..])))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

var api = app.MapGroup("/api");

api.MapPost("/authentication-tokens", (Login login) =>
{
    if (login.Name != user || login.Password != password)
    {
        return Invalid("loginFailed", "name");
    }
    var token = string.Join(".", Enumerable.Range(0, 3).Select(_ => Guid.NewGuid().ToString("N")));
    tokens[token] = true;
    return Results.Text(token, "text/plain");
});
// A licence signature can't be checked here, so these always refuse.
api.MapPost("/authentication-tokens/from-licence", () => Invalid("loginFailed", "signature"));
api.MapPost("/authentication-tokens/from-data-sharing-key", () => Invalid("loginFailed", "signature"));

api.MapPost("/b", async (HttpRequest request) =>
{
    var bytes = await Bytes(request);
    var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
    WriteBytes(PathOf("b", hash), bytes);
    return Results.Created("/api/b?h=" + hash, null);
});
api.MapGet("/b", (string h) => Blob(h) is { } blob ? Results.Bytes(File.ReadAllBytes(blob)) : Results.NotFound());

api.MapPatch("/ledger-entry/{uid}", async (string uid, HttpRequest request) =>
{
    var path = PathOf("ledger-entries", uid + ".ini");
    if (File.Exists(path))
    {
        return await MergeKnown(path, request);
    }
    Write(path, await Text(request));
    return Results.Created();
});
api.MapGet("/ledger-entry/{uid}", (string uid) => IniOf(PathOf("ledger-entries", uid + ".ini")));
api.MapGet("/new-ledger-entries", (HttpRequest request, string? from, string? to) =>
    Page(request, Files(PathOf("ledger-entries"))
        .Where(file => InRange(File.GetLastWriteTime(file), from, to))
        .OrderBy(Path.GetFileName, StringComparer.Ordinal)
        .Select(File.ReadAllText)));
api.MapPut("/ledger-entry/{uid}/binary-data", async (string uid, HttpRequest request) =>
{
    if (!File.Exists(PathOf("ledger-entries", uid + ".ini")))
    {
        return Results.NotFound();
    }
    WriteBytes(PathOf("ledger-entries", uid, request.Headers["X-File-Name"].ToString()), await Bytes(request));
    return Results.Ok();
});
api.MapPost("/ledger-entries-binary-data", (Attachment attachment) =>
{
    if (Blob(attachment.Hash) is not { } blob)
    {
        return Invalid("Nie znaleziono pliku o podanym skrócie", "hash");
    }
    WriteBytes(PathOf("ledger-entries", attachment.Uid, attachment.FileName), File.ReadAllBytes(blob));
    return Results.Created();
});

api.MapGet("/documents", (HttpRequest request, string? uid, string? postingFrom, string? postingTo) =>
{
    var documents = Files(PathOf("documents")).OrderBy(Number).Select(File.ReadAllText);
    if (uid != null)
    {
        return Ini(string.Concat(documents.Where(ini => Value(ini, "UID") == uid)));
    }
    return Page(request, documents.Where(ini =>
        InRange(DateTime.Parse(Value(ini, "DATA_KSIEGOWANIA")!, CultureInfo.InvariantCulture), postingFrom, postingTo)));
});
api.MapPatch("/document/{id}", (string id, HttpRequest request) => MergeKnown(PathOf("documents", id + ".ini"), request));

api.MapPost("/ledger-results", async (HttpRequest request) =>
{
    var body = await Text(request);
    if (Blob(Value(body, "SKROT")) == null)
    {
        return Invalid("Nie znaleziono pliku o podanym skrócie", "SKROT");
    }
    Write(Next(PathOf("ledger-results"), $"{Value(body, "ROK")}-{Value(body, "MIESIAC")}-", ".ini"), body);
    return Results.Created();
});
api.MapDelete("/ledger-results", (string from, string to) =>
{
    foreach (var file in Files(PathOf("ledger-results")))
    {
        var ini = File.ReadAllText(file);
        if (InRange(new DateTime(int.Parse(Value(ini, "ROK")!), int.Parse(Value(ini, "MIESIAC")!), 1), from, to))
        {
            File.Delete(file);
        }
    }
    return Results.Ok();
});

api.MapPatch("/company-setting/{year}", async (string year, HttpRequest request) =>
{
    Merge(PathOf("company-setting", year + ".ini"), await Text(request));
    return Results.Ok();
});
api.MapPatch("/natural-person/{year}", async (string year, HttpRequest request) =>
{
    Merge(PathOf("natural-person", year + ".ini"), await Text(request));
    return Results.Ok();
});
api.MapPatch("/natural-person/{year}/social-insurance", async (string year, HttpRequest request) =>
{
    WriteBytes(PathOf("natural-person", year + "-social-insurance.xml"), await Bytes(request));
    return Results.Ok();
});

api.MapGet("/ledger-accounts", (HttpRequest request) => Page(request, Files(Accounts(request)).OrderBy(Number).Select(File.ReadAllText)));
api.MapPost("/ledger-accounts", async (HttpRequest request) =>
{
    var body = await Text(request);
    if (!int.TryParse(Value(body, "NUMER"), out var number))
    {
        return Invalid("Brak numeru konta", "NUMER");
    }
    Write(Path.Combine(Accounts(request), number + ".ini"), body);
    return Results.Created();
});
api.MapPatch("/ledger-account/{number}", (string number, HttpRequest request) =>
    MergeKnown(Path.Combine(Accounts(request), number + ".ini"), request));
api.MapDelete("/ledger-account/{number}", (string number, HttpRequest request) =>
{
    var path = Path.Combine(Accounts(request), number + ".ini");
    if (!File.Exists(path))
    {
        return Results.NotFound();
    }
    File.Delete(path);
    return Results.Ok();
});

var archive = PathOf("company-archive", "archive.bin");
var held = PathOf("company-archive", "held");
api.MapPut("/company-archive/checkin", (string h, bool? hold) =>
{
    if (Blob(h) is not { } blob)
    {
        return Results.Text("Nie znaleziono archiwum o podanym skrócie", statusCode: 400);
    }
    WriteBytes(archive, File.ReadAllBytes(blob));
    if (hold == true)
    {
        File.WriteAllText(held, "");
    }
    else
    {
        File.Delete(held);
    }
    return Results.Created();
});
api.MapGet("/company-archive/checkout", () =>
{
    if (!File.Exists(archive))
    {
        return Results.NotFound();
    }
    if (File.Exists(held))
    {
        return Results.Text("locked", "text/plain", statusCode: 400);
    }
    File.WriteAllText(held, "");
    return Results.Bytes(File.ReadAllBytes(archive));
});

api.MapPost("/backup-archives", async (HttpRequest request) =>
{
    var bytes = await Bytes(request);
    if (bytes.Length == 0)
    {
        return Results.Text("Archiwum kopii zapasowej jest puste", statusCode: 400);
    }
    var path = Next(PathOf("backup-archives"), "", ".bin");
    WriteBytes(path, bytes);
    Write(Path.ChangeExtension(path, ".txt"), string.Concat(new[] { "X-Contact-Email", "X-Contact-Phone" }
        .Where(request.Headers.ContainsKey)
        .Select(name => $"{name}: {request.Headers[name]}\n")));
    return Results.Created();
});

app.Run();
return 0;

// The validation body that Extensions.ProcessWebException reads.
IResult Invalid(string message, string property) => Results.Json(
    new[] { new { isValid = false, validationErrors = new[] { new { errorMessage = message, propertyName = property } } } },
    statusCode: 400);

IResult Ini(string text) => Results.Text(text, "text/vnd.ini", utf8);

IResult IniOf(string path) => File.Exists(path) ? Ini(File.ReadAllText(path)) : Results.NotFound();

// Page N holds items (N-1)*size to N*size-1; past the last item the body is empty.
IResult Page(HttpRequest request, IEnumerable<string> texts)
{
    int pageNo = int.Parse(request.Query["pageNo"]!), pageSize = int.Parse(request.Query["pageSize"]!);
    return Ini(string.Concat(texts.Skip((pageNo - 1) * pageSize).Take(pageSize)));
}

bool InRange(DateTime day, string? from, string? to) =>
    (string.IsNullOrEmpty(from) || DateTime.Parse(from, CultureInfo.InvariantCulture).Date <= day.Date)
    && (string.IsNullOrEmpty(to) || day.Date <= DateTime.Parse(to, CultureInfo.InvariantCulture).Date);

string? Value(string ini, string key) => ini.Split('\n').Select(line => line.TrimEnd('\r'))
    .FirstOrDefault(line => line.StartsWith(key + "="))?[(key.Length + 1)..];

// Each KEY=VALUE line of the body replaces the stored line with the same KEY or is appended.
void Merge(string path, string body)
{
    var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
    foreach (var line in body.Split('\n').Select(line => line.TrimEnd('\r')))
    {
        var equals = line.IndexOf('=');
        if (equals <= 0 || line.StartsWith('['))
        {
            continue;
        }
        var at = lines.FindIndex(stored => stored.StartsWith(line[..(equals + 1)]));
        if (at < 0)
        {
            lines.Add(line);
        }
        else
        {
            lines[at] = line;
        }
    }
    Write(path, string.Concat(lines.Select(line => line + "\r\n")));
}

async Task<IResult> MergeKnown(string path, HttpRequest request)
{
    if (!File.Exists(path))
    {
        return Results.NotFound();
    }
    Merge(path, await Text(request));
    return Results.Ok();
}

string? Blob(string? hash)
{
    var path = PathOf("b", hash ?? "");
    return hash is { Length: 64 } && hash.All(char.IsAsciiHexDigitLower) && File.Exists(path) ? path : null;
}

string PathOf(params string[] parts) => Path.Combine([data, .. parts]);

string Accounts(HttpRequest request) => PathOf("ledger-accounts", request.Headers[YearHeader].ToString());

string[] Files(string folder) => Directory.Exists(folder) ? Directory.GetFiles(folder, "*.ini") : [];

long Number(string file) => long.Parse(Path.GetFileNameWithoutExtension(file));

// The first free name <prefix><n><extension> in the folder, n from 1.
string Next(string folder, string prefix, string extension)
{
    var n = 1;
    while (File.Exists(Path.Combine(folder, prefix + n + extension)))
    {
        n++;
    }
    return Path.Combine(folder, prefix + n + extension);
}

async Task<string> Text(HttpRequest request) => utf8.GetString(await Bytes(request));

async Task<byte[]> Bytes(HttpRequest request)
{
    using var memory = new MemoryStream();
    await request.Body.CopyToAsync(memory);
    return memory.ToArray();
}

void Write(string path, string text) => WriteBytes(path, utf8.GetBytes(text));

void WriteBytes(string path, byte[] bytes)
{
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, bytes);
}

record Login(string Name, string Password);

record Attachment(string Uid, string FileName, string Hash);
