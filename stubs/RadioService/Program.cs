// Replacement for the SyleVio RadioService station service, which is not part of this project. It
// serves the stations of stations.json; each plays its tracks one after the other in a loop on the
// clock, and its stream is 24000 Hz mono 16-bit PCM: a tone at the pitch of the track playing.
using System.Diagnostics;
using System.Text.Json;

const int Rate = 24000;
var stations = JsonSerializer.Deserialize<Station[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stations.json")), JsonSerializerOptions.Web)!.ToDictionary(station => station.Id);
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:8091");
var app = builder.Build();

app.MapGet("/api/stations/{id}", (string id) => stations.TryGetValue(id, out var station) && Playing(station) is var track
    ? Results.Ok(new { station.Id, station.Name, station.Live, track.Artist, track.Title }) : Results.NotFound());

app.MapGet("/api/stations/{id}/stream", async (string id, HttpResponse response, CancellationToken aborted) =>
{
    if (!stations.TryGetValue(id, out var station)) { response.StatusCode = 404; return; }
    response.ContentType = "audio/L16; rate=24000; channels=1";
    // The stream also ends when the service stops, which otherwise waits for endless responses.
    using var streaming = CancellationTokenSource.CreateLinkedTokenSource(aborted, app.Lifetime.ApplicationStopping);
    var clock = Stopwatch.StartNew(); var chunk = new byte[Rate / 5]; long sent = 0; double phase = 0;
    try
    {
        while (true)
        {
            double step = 2 * Math.PI * Playing(station).Hertz / Rate;
            for (int index = 0; index < chunk.Length; index += 2, phase += step) BitConverter.TryWriteBytes(chunk.AsSpan(index), (short)(Math.Sin(phase) * 8000));
            await response.Body.WriteAsync(chunk, streaming.Token); sent += chunk.Length / 2;
            // Real-time rate, kept one second ahead of the listener as its buffer.
            var ahead = TimeSpan.FromSeconds(sent / (double)Rate - 1) - clock.Elapsed;
            if (ahead > TimeSpan.Zero) await Task.Delay(ahead, streaming.Token);
        }
    }
    catch (OperationCanceledException) { }
});

app.Run();

static Track Playing(Station station)
{
    long position = DateTimeOffset.UtcNow.ToUnixTimeSeconds() % station.Tracks.Sum(track => track.Seconds);
    return station.Tracks.First(track => (position -= track.Seconds) < 0);
}

record Track(string? Artist, string Title, int Seconds, double Hertz);
record Station(string Id, string Name, bool Live, Track[] Tracks);
