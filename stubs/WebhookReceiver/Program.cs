// Stand-in for the server a user points the webhook at: prints each POST, checks the signature, answers with a short text.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Handles one request at a time; an empty secret skips the signature check, and a mismatch gets
// 401 with "bad signature".
int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
string secret = args.Length > 1 ? args[1] : "";
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/");

while (true)
{
    var ctx = listener.GetContext();
    string json = new StreamReader(ctx.Request.InputStream).ReadToEnd(), answer = "bad signature";
    Console.WriteLine(json);
    string expected = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(json)));
    if (secret != "" && ctx.Request.Headers["X-Valheim-Signature"] != expected) ctx.Response.StatusCode = 401;
    else
    {
        var root = JsonDocument.Parse(json).RootElement;
        var button = root.GetProperty("button");
        string name = button.GetProperty("label").GetString();
        answer = $"{root.GetProperty("player").GetProperty("name").GetString()} pressed {(name == "" ? button.GetProperty("id").GetString() : name)}";
    }
    Console.WriteLine($"-> {ctx.Response.StatusCode} {answer}");
    ctx.Response.Close(Encoding.UTF8.GetBytes(answer), false);
}
