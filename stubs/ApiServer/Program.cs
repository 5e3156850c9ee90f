// Stand-in for the VPN service's API servers (api1.example, api2.example, api3.example), which
// these machines cannot reach. One HTTPS server answers for all three names: POST api.php with
// process=getsv (servers.json), process=getupdate2 (one row whose md5 is that of the archive
// below) and GET configs2.zip (built at start from the .ovpn files in configs/). Every request
// needs HTTP Basic credentials: the ApiUsername and ApiPassword of the settings file it is given.
// Usage: ApiServer <settings App.config> <certificate.pem> <key.pem> [url]
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

var settings = XDocument.Load(args[0]).Descendants("add").ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings["ApiUsername"] + ":" + settings["ApiPassword"]));
string data = AppContext.BaseDirectory;
string servers = File.ReadAllText(Path.Combine(data, "servers.json"));
byte[] archive;
using (var buffer = new MemoryStream())
{
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        foreach (string file in Directory.GetFiles(Path.Combine(data, "configs"), "*.ovpn").OrderBy(f => f, StringComparer.Ordinal))
        {
            ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileName(file));
            entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using (Stream stream = entry.Open()) stream.Write(File.ReadAllBytes(file));
        }
    archive = buffer.ToArray();
}
string md5 = Convert.ToHexString(MD5.HashData(archive)).ToLowerInvariant();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null)));
builder.WebHost.UseUrls(args.Length > 3 ? args[3] : "https://127.0.0.1:443");
var app = builder.Build();
app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != expected)
    {
        context.Response.StatusCode = 401;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"api\"";
        await context.Response.WriteAsync("{\"response\":\"error\",\"message\":\"yetkisiz\"}");
        return;
    }
    await next();
});
app.MapPost("/api.php", async (HttpContext context) =>
{
    var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
    string process = form?["process"].ToString() ?? context.Request.Query["process"].ToString();
    context.Response.ContentType = "application/json; charset=utf-8";
    switch (process)
    {
        case "getsv":
            await context.Response.WriteAsync(servers);
            break;
        case "getupdate2":
            string host = context.Request.Host.Host;
            await context.Response.WriteAsync("[{\"appv\":\"1.0.0\",\"fileurl\":\"https://" + host + "/configs2.zip\",\"changelog\":\"VPN yapılandırmaları\",\"md5\":\"" + md5 + "\"}]");
            break;
        default:
            await context.Response.WriteAsync("{\"response\":\"error\",\"message\":\"bilinmeyen işlem\"}");
            break;
    }
});
app.MapGet("/configs2.zip", () => Results.File(archive, "application/zip"));
app.Run();
