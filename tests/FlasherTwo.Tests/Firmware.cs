/*
 * Builds deterministic firmware images carrying an MD5 digest, and serves byte arrays over HTTP on
 * loopback for tests. The constructor starts a background loop that answers requests from Files
 * until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FlasherTwo.Tests;

/// <summary>
/// Firmware images in the board's format, and a file server for them on 127.0.0.1.
/// </summary>
internal sealed class Firmware : IDisposable
{
    public const string Main = "M3CITY2 BIN";
    public const string Boot = "M3CITY2BBIN";

    private readonly HttpListener listener = new();

    public Firmware()
    {
        // Binding to port 0 lets the OS pick a free port, which is released so HttpListener can
        // claim it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        this.Url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        this.listener.Prefixes.Add(this.Url);
        this.listener.Start();
        Task.Run(this.ServeAsync);
    }

    public string Url { get; }

    /// <summary>Files served, by path below the server's address.</summary>
    public Dictionary<string, byte[]> Files { get; } = new();

    public static byte[] Image(string shortName, int version, int length)
    {
        var image = new byte[length];
        // Seeding with the version means the same version and length always give identical bytes.
        new Random(version).NextBytes(image);
        Encoding.ASCII.GetBytes(shortName).CopyTo(image, 0x1e0);
        BitConverter.GetBytes(length).CopyTo(image, 0x1fc);
        BitConverter.GetBytes((ushort)version).CopyTo(image, 0x200);
        using var md5 = MD5.Create();
        // Hashes all but the last 20 bytes and writes the digest into the final 16 bytes. Length
        // must be at least 0x202 to hold the header fields.
        md5.ComputeHash(image, 0, length - 20).CopyTo(image, length - 16);
        return image;
    }

    public static string Md5(byte[] image)
    {
        using var md5 = MD5.Create();
        // Lowercase hex over the same range Image hashes, so it matches the digest embedded by
        // Image.
        return BitConverter.ToString(md5.ComputeHash(image, 0, image.Length - 20)).Replace("-", string.Empty).ToLower();
    }

    private async Task ServeAsync()
    {
        while (this.listener.IsListening)
        {
            var context = await this.listener.GetContextAsync();
            // A request for "/a/b" looks up key "a/b".
            if (this.Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var file))
            {
                await context.Response.OutputStream.WriteAsync(file, 0, file.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            // Closing ends each response, including a 404 with an empty body.
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        this.listener.Close();
    }
}
