// Stand-in for the station web servers and the stations' streams, answering from stations.json.
// It listens on 127.0.0.1:$DALLELIA_SERVER_PORT (default 5180) for plain HTTP, and on
// 127.0.0.1:$DALLELIA_PROXY_PORT (default 5181) as an HTTPS proxy: a CONNECT to any host gets a
// certificate for that host, signed by a CA written to $DALLELIA_CA_FILE, and the request inside is
// answered here. The app reaches it unchanged through HTTPS_PROXY and SSL_CERT_FILE (see with-server.sh).
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

// Reads the ports, CA path and station file from the environment, and loads stations.json with
// every {base} replaced by this server's address. It serves the directory and station APIs from
// that data, stripping server-only fields through Public and sorting by haversine distance when
// lat/long are given. Community texts are printed and kept in a list, and songs match when all
// search words appear in the artist and track name. After mapping the routes it creates a
// self-signed CA and writes its PEM. It then starts the CONNECT loop, which ends TLS per host with
// cached certificates and pipes bytes to the plain server, and runs the app.
int port = int.Parse(Environment.GetEnvironmentVariable("DALLELIA_SERVER_PORT") ?? "5180");
int proxyPort = int.Parse(Environment.GetEnvironmentVariable("DALLELIA_PROXY_PORT") ?? "5181");
string caFile = Environment.GetEnvironmentVariable("DALLELIA_CA_FILE") ?? Path.Combine(Path.GetTempPath(), "dallelia-ca.pem");
string dataFile = Environment.GetEnvironmentVariable("DALLELIA_STATIONS") ?? Path.Combine(AppContext.BaseDirectory, "stations.json");
string serverBase = "http://127.0.0.1:" + port;
JsonObject data = JsonNode.Parse(File.ReadAllText(dataFile).Replace("{base}", serverBase)).AsObject();
JsonArray stations = data["stations"].AsArray();
string[] serverOnly = { "lat", "long", "buttons", "emails", "nowPlaying", "song" };

JsonObject Station(string token) => stations.Select(s => s.AsObject()).FirstOrDefault(s => (string)s["accessToken"] == token);
JsonObject Public(JsonObject station)
{
    var copy = new JsonObject();
    foreach (var (key, value) in station.Where(p => !serverOnly.Contains(p.Key)))
        copy[key] = value?.DeepClone();
    return copy;
}
JsonArray List(IEnumerable<JsonNode> nodes) => new JsonArray(nodes.Select(n => n?.DeepClone()).ToArray());
string Host(HttpRequest request) => request.Host.Host;

// Great-circle distance in km between two points given in degrees.
double Distance(double lat1, double lon1, double lat2, double lon2)
{
    double r(double d) => d * Math.PI / 180;
    double a = Math.Pow(Math.Sin(r(lat2 - lat1) / 2), 2) + Math.Cos(r(lat1)) * Math.Cos(r(lat2)) * Math.Pow(Math.Sin(r(lon2 - lon1) / 2), 2);
    return 6371 * 2 * Math.Asin(Math.Sqrt(a));
}

// Parses lat/long from the query: null when both are absent, an error text when they are bad.
(double lat, double lon)? Position(HttpRequest request, out string error)
{
    error = null;
    string lat = request.Query["lat"], lon = request.Query["long"];
    if (lat == null && lon == null)
        return null;
    if (!double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out double la) || la < -90 || la > 90
        || !double.TryParse(lon, NumberStyles.Float, CultureInfo.InvariantCulture, out double lo) || lo < -180 || lo > 180)
    {
        error = "bad lat/long";
        return null;
    }
    return (la, lo);
}

IEnumerable<JsonObject> Nearest(IEnumerable<JsonObject> list, (double lat, double lon) at) =>
    list.Select(s =>
    {
        var p = Public(s);
        p["distance_in_km"] = Distance(at.lat, at.lon, (double)s["lat"], (double)s["long"]).ToString("0.0", CultureInfo.InvariantCulture);
        return p;
    }).OrderBy(p => double.Parse((string)p["distance_in_km"], CultureInfo.InvariantCulture));

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(serverBase);
var app = builder.Build();

app.MapGet("/api/GetStation.php", (HttpRequest request) =>
{
    var position = Position(request, out string error);
    if (error != null)
        return Results.BadRequest(error);
    string at = request.Query["at"];
    if (Host(request) == "stationdirectory.example")
    {
        if (!string.IsNullOrEmpty(at))
            return Results.Json(List(stations.Select(s => s.AsObject()).Where(s => (string)s["accessToken"] == at).Select(Public)));
        if (position == null)
            return Results.BadRequest("lat/long or at needed");
        return Results.Json(List(Nearest(stations.Select(s => s.AsObject()), position.Value).Take(1)));
    }
    IEnumerable<JsonObject> list = stations.Select(s => s.AsObject());
    string networked = request.Query["networked"];
    if (!string.IsNullOrEmpty(networked))
        list = list.Where(s => (string)s["networked"] == networked);
    return Results.Json(List(position == null ? list.Select(Public) : Nearest(list, position.Value)));
});

app.MapGet("/api/GetButtons.php", (string accesstoken) => Results.Json(List(Station(accesstoken)?["buttons"]?.AsArray() ?? new JsonArray())));

app.MapGet("/api/GetEmails.php", (string accesstoken) => Results.Json(List(Station(accesstoken)?["emails"]?.AsArray() ?? new JsonArray())));

app.MapGet("/api/GetNowPlaying.php", (string at) =>
    Results.Json(Station(at)?["nowPlaying"] is JsonNode now ? List(new[] { now }) : new JsonArray()));

var messages = new List<string>();
app.MapGet("/api/AddCommunityText.php", (string phone, string smscenter, string text, string station, string destination) =>
{
    if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(phone))
        return Results.BadRequest("text and phone needed");
    if (Station(station) == null)
        return Results.NotFound("unknown station");
    string message = $"message for {station} to {destination} from {smscenter} <{phone}>: {text}";
    lock (messages)
        messages.Add(message);
    Console.WriteLine(message);
    return Results.Text("OK");
});

app.MapGet("/search", (string term) =>
{
    string[] words = (term ?? "").ToLowerInvariant().Split(new[] { ' ', '-', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
    var found = data["songs"].AsArray().Select(s => s.AsObject())
        .Where(s => words.Length > 0 && words.All(w => ((string)s["artistName"] + " " + (string)s["trackName"]).ToLowerInvariant().Contains(w)));
    return Results.Json(new JsonObject { ["resultCount"] = found.Count(), ["results"] = List(found) });
});

// A station's stream: a Shoutcast v1 stats page, a v2 playlist, and the audio itself.
app.MapGet("/streams/{id}/{file}", async (string id, string file, HttpContext context) =>
{
    JsonObject station = stations.Select(s => s.AsObject()).FirstOrDefault(s => ((string)s["Stream"]).Contains("/streams/" + id + "/"));
    if (station == null)
        return Results.NotFound();
    string song = WebUtility.HtmlEncode((string)station["song"] ?? "");
    switch (file)
    {
        case "stats":
            return Results.Text($"<?xml version=\"1.0\" standalone=\"yes\" ?><SHOUTCASTSERVER><CURRENTLISTENERS>1</CURRENTLISTENERS><SERVERTITLE>{WebUtility.HtmlEncode((string)station["Name"])}</SERVERTITLE><SONGTITLE>{song}</SONGTITLE><STREAMSTATUS>1</STREAMSTATUS><BITRATE>64</BITRATE><VERSION>1.9.8</VERSION></SHOUTCASTSERVER>", "text/xml");
        case "stream.xspf":
            return Results.Text($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><playlist version=\"1\" xmlns=\"http://xspf.org/ns/0/\"><title>{WebUtility.HtmlEncode((string)station["Name"])}</title><trackList><track><location>{station["Stream"]}</location><title>{song}</title></track></trackList></playlist>", "application/xspf+xml");
        case "stream":
            await Tone(context.Response, context.RequestAborted);
            return Results.Empty;
        default:
            return Results.NotFound();
    }
});

// 440 Hz, 8 kHz 8-bit mono WAV, sent in real time for up to an hour.
static async Task Tone(HttpResponse response, CancellationToken aborted)
{
    const int rate = 8000;
    response.ContentType = "audio/wav";
    var header = new MemoryStream();
    var w = new BinaryWriter(header);
    w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(int.MaxValue); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate); w.Write((short)1); w.Write((short)8);
    w.Write(Encoding.ASCII.GetBytes("data")); w.Write(int.MaxValue - 36);
    await response.Body.WriteAsync(header.ToArray(), aborted);
    byte[] chunk = new byte[rate / 10];
    long sample = 0;
    try
    {
        for (int i = 0; i < 36000 && !aborted.IsCancellationRequested; i++)
        {
            for (int j = 0; j < chunk.Length; j++, sample++)
                chunk[j] = (byte)(128 + 60 * Math.Sin(2 * Math.PI * 440 * sample / rate));
            await response.Body.WriteAsync(chunk, aborted);
            await response.Body.FlushAsync(aborted);
            await Task.Delay(100, aborted);
        }
    }
    catch (OperationCanceledException) { }
}

// The HTTPS proxy: CONNECT host:443, then TLS with a certificate for that host, relayed to this server.
using RSA caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=DalleLia stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
using X509Certificate2 ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificates = new Dictionary<string, X509Certificate2>();

X509Certificate2 CertificateFor(string host)
{
    lock (certificates)
    {
        if (certificates.TryGetValue(host, out var found))
            return found;
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        byte[] serial = RandomNumberGenerator.GetBytes(8);
        using X509Certificate2 signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), serial);
        // Re-imported so that SslStream can use the private key on every platform.
        var cert = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
        certificates[host] = cert;
        return cert;
    }
}

async Task Relay(TcpClient client)
{
    using (client)
    {
        try
        {
            NetworkStream network = client.GetStream();
            string requestLine = await ReadHead(network);
            string[] parts = requestLine.Split(' ');
            if (parts.Length < 2 || parts[0] != "CONNECT")
            {
                // Only CONNECT is handled, so a plain proxied GET gets 405, unlike a general HTTP
                // proxy.
                await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            string host = parts[1].Split(':')[0];
            await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
            using var tls = new SslStream(network);
            await tls.AuthenticateAsServerAsync(CertificateFor(host));
            using var upstream = new TcpClient();
            await upstream.ConnectAsync(IPAddress.Loopback, port);
            NetworkStream inner = upstream.GetStream();
            await Task.WhenAny(tls.CopyToAsync(inner), inner.CopyToAsync(tls));
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is AuthenticationException) { }
    }
}

static async Task<string> ReadHead(NetworkStream stream)
{
    var head = new StringBuilder();
    var one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
        head.Append((char)one[0]);
    return head.ToString().Split("\r\n")[0];
}

File.WriteAllText(caFile, ca.ExportCertificatePem() + "\n");
var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
proxy.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        TcpClient client = await proxy.AcceptTcpClientAsync();
        _ = Relay(client);
    }
});
Console.WriteLine($"station server on {serverBase}, HTTPS proxy on 127.0.0.1:{proxyPort}, CA in {caFile}");
app.Run();
