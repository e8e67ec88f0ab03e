/*
 * VersionEndpoint - stand-in for the vendor's version endpoint (client-version.php),
 * which cannot be had. Serves the update policy the client checks at start-up.
 *
 * Start (after stubs/make-cert.sh and `dotnet build -c Release` in this folder):
 *   dotnet stubs/VersionEndpoint/bin/Release/net10.0/VersionEndpoint.dll \
 *     --urls https://localhost:7445 --cert stubs/cert/localhost.pfx \
 *     [--policy policy.json | --latest 1.0.0 --minimum 1.0.0]
 * With --policy the file is re-read on every request and returned as-is.
 */
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(args);
var certPath = builder.Configuration["cert"];
var urls = builder.Configuration["urls"] ?? "";
if (string.IsNullOrEmpty(certPath) || urls == "" || urls.Split(';').Any(u => !u.StartsWith("https://")))
{
    Console.Error.WriteLine("usage: VersionEndpoint --urls https://host:port --cert file.pfx [--policy file | --latest X --minimum Y]");
    return 2;
}
var policy = builder.Configuration["policy"];
var latest = builder.Configuration["latest"] ?? "1.0.0";
var minimum = builder.Configuration["minimum"] ?? "1.0.0";
builder.WebHost.ConfigureKestrel(o => o.ConfigureHttpsDefaults(h =>
    h.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(certPath, null)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

var app = builder.Build();

app.MapGet("/client-version.php", () =>
{
    if (string.IsNullOrEmpty(policy))
        return Results.Json(new
        {
            latest_version = latest,
            minimum_version = minimum,
            mandatory = true,
            published = true,
            release_notes = "",
        });
    try { return Results.Text(File.ReadAllText(policy), "application/json"); }
    catch (IOException e) { return Results.Json(new { error = e.Message }, statusCode: 500); }
});

app.Run();
return 0;
