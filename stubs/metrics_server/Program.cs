// Stand-in for the vendor's metrics server (https://metrics.example/checkin), which can't be had here.
// It makes a self-signed certificate for metrics.example and writes it as PEM to the path that it is given,
// then listens on the loopback port that it is given for the tunnel that a client set up with HTTPS_PROXY
// opens (CONNECT), serves TLS there with that certificate, prints the JSON body of each check-in on a line
// and answers 200.
// Usage: metrics_server CERTIFICATE_PEM_PATH PORT
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var certificate_request = new CertificateRequest("CN=metrics.example", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("metrics.example");
certificate_request.CertificateExtensions.Add(names.Build());
var certificate = certificate_request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(args[0], certificate.ExportCertificatePem());

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
listener.Start();
Console.WriteLine($"metrics_server: listening on 127.0.0.1:{args[1]}, certificate in {args[0]}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => serve_tunnel(client));
}

async Task serve_tunnel(TcpClient client)
{
    using (client)
    {
        try
        {
            var stream = client.GetStream();
            if (!read_head(stream).StartsWith("CONNECT "))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));

            using var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(certificate);
            string head = read_head(tls);
            string length_header = head.Split("\r\n").FirstOrDefault(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
            var body = new byte[length_header == null ? 0 : int.Parse(length_header.Split(':')[1])];
            await tls.ReadExactlyAsync(body);
            Console.WriteLine(Encoding.UTF8.GetString(body));

            await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"metrics_server: {e.Message}");
        }
    }
}

// the request line and headers, up to the blank line
static string read_head(Stream stream)
{
    var head = new StringBuilder();
    while (!head.ToString().EndsWith("\r\n\r\n"))
    {
        int next = stream.ReadByte();
        if (next < 0)
            break;
        head.Append((char)next);
    }
    return head.ToString();
}
