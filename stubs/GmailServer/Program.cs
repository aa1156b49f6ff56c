// Stand-in for Gmail's API server: takes POST /gmail/v1/users/{userId}/messages/send, decodes the message's
// raw (standard base64), writes it whole to outbox/<id>.eml and answers the Message JSON with that id.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();
app.MapPost("/gmail/v1/users/{userId}/messages/send", async (HttpRequest request) => {
    var json = await JsonDocument.ParseAsync(request.Body);
    var id = Guid.NewGuid().ToString("N");
    var path = Path.GetFullPath(Path.Combine("outbox", id + ".eml"));
    Directory.CreateDirectory("outbox");
    File.WriteAllBytes(path, Convert.FromBase64String(json.RootElement.GetProperty("raw").GetString()));
    Console.WriteLine("Message written to " + path);
    return new { id };
});
app.Run();
