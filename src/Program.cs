/*
 * Resolves a station ID or listen link to a station endpoint, reads the station's JSON metadata,
 * then streams raw 16-bit mono PCM from that endpoint's "/stream" path into a MediaStreamSource
 * that a MediaPlayer plays. Each connection's resources live in one Broadcast, and the form's
 * active field points at the current one until Stop clears and disposes it. Sample requests read
 * the HTTP stream off the UI thread and report failures through PostStop, which stops only if that
 * session is still active. A timer polls the station endpoint every 3.5 seconds to update the
 * shown track and the item's display properties.
 */
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.Media.MediaProperties;

internal static class Program
{
    [DllImport("shell32.dll", ExactSpelling=true, CharSet=CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    [STAThread]
    private static void Main(string[] args)
    {
        // Set before Application.Run creates any window, so the window is created under this app
        // user model ID.
        SetCurrentProcessExplicitAppUserModelID("SyleVio.Radio.Player");
        ApplicationConfiguration.Initialize();
        Application.Run(new RadioPlayer(args.FirstOrDefault()));
    }
}

internal sealed class RadioPlayer : Form
{
    private sealed record Station(string Id, string Name, bool Live, string? Artist, string? Title);

    /// <summary>
    /// Holds everything one connection owns. Dispose cancels Lifetime first, so pending reads and
    /// requests see cancellation before the player and streams are disposed.
    /// </summary>
    private sealed class Broadcast(Uri stationEndpoint) : IDisposable
    {
        internal MediaPlayer? Player;
        internal MediaPlaybackItem? Item;
        internal HttpResponseMessage? Response;
        internal Stream? Audio;
        internal Uri StationEndpoint { get; } = stationEndpoint;
        internal CancellationTokenSource Lifetime { get; } = new();
        /// <summary>
        /// Count of 16-bit samples handed out so far, used as the next sample's timestamp.
        /// </summary>
        internal long Samples;
        internal Station? Display;
        /// <summary>
        /// Keeps RefreshAsync from running two polls for the same session at once.
        /// </summary>
        internal bool Polling;

        public void Dispose()
        {
            Lifetime.Cancel();
            Player?.Dispose(); Audio?.Dispose(); Response?.Dispose();
            Lifetime.Dispose();
        }
    }

    /// <summary>
    /// Samples per second; at one channel and two bytes per sample this is 48000 bytes per second,
    /// which ReadSample assumes.
    /// </summary>
    private const int Rate = 24000;
    /// <summary>
    /// The stream response lasts as long as the broadcast, so there is no client timeout; shorter
    /// limits come from linked token sources.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// One to 40 characters: a letter or digit, then letters, digits or hyphens. Callers lowercase
    /// the match.
    /// </summary>
    private static readonly Regex StationId = new("^[a-z0-9][a-z0-9-]{0,39}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private Broadcast? active;
    private readonly TextBox address = new() { Dock=DockStyle.Fill, AccessibleName="Station ID or listen link" };
    private readonly Button connect = new() { Text="Connect", AutoSize=true }, stop = new() { Text="Stop", AutoSize=true, Enabled=false };
    private readonly Label track = new() { AutoSize=true, Text="SyleVio Radio", Font=new Font(SystemFonts.MessageBoxFont!.FontFamily, 17, FontStyle.Bold) };
    private readonly Label status = new() { AutoSize=true, Text="Enter a station ID or paste a listen link.", MaximumSize=new Size(450,0) };
    private readonly TrackBar volume = new() { Minimum=0, Maximum=100, Value=75, TickStyle=TickStyle.None, Width=165, AccessibleName="Volume" };
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 3500 };

    internal RadioPlayer(string? initialAddress)
    {
        Text = "SyleVio Radio Player";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new(520, 235);
        MinimumSize = new(460,260);
        StartPosition = FormStartPosition.CenterScreen;

        var layout = new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new(18), ColumnCount=1, RowCount=5 };
        for (int index=0; index<layout.RowCount; index++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var controls = new FlowLayoutPanel { AutoSize=true, Dock=DockStyle.Fill };
        controls.Controls.AddRange([connect, stop, new Label { Text="Volume", AutoSize=true, Margin=new(16,7,0,0) }, volume]);
        var heading = new FlowLayoutPanel { AutoSize=true, Dock=DockStyle.Fill, WrapContents=false };
        // ToBitmap makes a new bitmap, so it is disposed together with its PictureBox.
        if (Icon is not null) { var logo=new PictureBox { Size=new(32,32), SizeMode=PictureBoxSizeMode.Zoom, Image=Icon.ToBitmap() }; logo.Disposed += delegate { logo.Image?.Dispose(); }; heading.Controls.Add(logo); }
        heading.Controls.Add(track);
        layout.Controls.Add(heading);
        layout.Controls.Add(new Label { Text="Station ID or listen link", AutoSize=true, Margin=new(3,12,3,3) });
        layout.Controls.Add(address); layout.Controls.Add(controls); layout.Controls.Add(status);
        Controls.Add(layout); AcceptButton = connect;

        connect.Click += async delegate { await ConnectAsync(); };
        stop.Click += delegate { Stop("Stopped."); };
        // Maps 0–100 to 0.0–1.0; 75 gives 0.75.
        volume.Scroll += delegate { if (active?.Player is {} p) p.Volume = volume.Value / 100.0; };
        refresh.Tick += async delegate { await RefreshAsync(); };
        // Stop("") disposes any open session and clears the status line.
        FormClosed += delegate { Stop(""); refresh.Dispose(); };
        if (initialAddress is null) return;
        address.Text = initialAddress;
        // Start only after Windows has completed creation of the main window.
        Shown += async delegate { await ConnectAsync(); };
    }

    private static Uri ParseStation(string input)
    {
        string value=input.Trim();
        if (StationId.IsMatch(value)) return new($"http://127.0.0.1:8091/api/stations/{value.ToLowerInvariant()}");
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme is "http" or "https") && uri.UserInfo.Length == 0)
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                // The limit of 2 keeps any further '=' inside the value.
                var parts = pair.Split('=', 2);
                if (parts.Length!=2 || parts[0]!="station") continue;
                string station = Uri.UnescapeDataString(parts[1]);
                if (StationId.IsMatch(station)) return new(uri.GetLeftPart(UriPartial.Authority)+$"/api/stations/{station.ToLowerInvariant()}");
            }
        throw new FormatException("Enter a local station ID or paste a complete listen link.");
    }

    private async Task ConnectAsync()
    {
        // A second Connect while a session exists does nothing.
        if (active is not null) return;
        connect.Enabled = address.Enabled = false; stop.Enabled = true; status.Text = "Connecting…";
        Broadcast? session = null;
        try
        {
            Uri stationEndpoint = ParseStation(address.Text), streamEndpoint = new(stationEndpoint + "/stream");
            // Active holds the session while it connects, so Stop cancels its requests.
            session = active = new(stationEndpoint);
            // The 10-second limit covers only the metadata request; the stream request below uses
            // Lifetime alone so it is not cut off after 10 seconds.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(session.Lifetime.Token); timeout.CancelAfter(TimeSpan.FromSeconds(10));
            Station startup = await Http.GetFromJsonAsync<Station>(stationEndpoint, timeout.Token) ?? throw new HttpRequestException("No station was returned.");

            var request = new HttpRequestMessage(HttpMethod.Get, streamEndpoint);
            // Asks for the stream from byte 0 onward.
            request.Headers.Range = new(0, null);
            // ResponseHeadersRead returns once headers arrive instead of buffering the endless
            // body.
            session.Response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, session.Lifetime.Token);
            session.Response.EnsureSuccessStatusCode();
            session.Audio = await session.Response.Content.ReadAsStreamAsync(session.Lifetime.Token);
            session.Samples = 0;
            var descriptor = new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(Rate, 1, 16));
            // The token is captured now because reading Lifetime.Token after Dispose would throw.
            var source = new MediaStreamSource(descriptor) { BufferTime=TimeSpan.FromSeconds(1) }; var token=session.Lifetime.Token;
            // MediaStreamSource sample times must reset when its source restarts.
            source.Starting += delegate(MediaStreamSource _, MediaStreamSourceStartingEventArgs args) { args.Request.SetActualStartPosition(TimeSpan.Zero); };
            source.SampleRequested += delegate(MediaStreamSource _, MediaStreamSourceSampleRequestedEventArgs args) { ReadSample(session, args.Request, token); };
            session.Item=new(MediaSource.CreateFromMediaStreamSource(source));
            // Runs before the player exists, so the display properties are already on the item it
            // plays.
            SetTrack(session, startup);
            var player=new MediaPlayer { Source=session.Item, Volume=volume.Value/100.0 };
            // Active was set before playback events can fire, so PostStop recognises this session.
            session.Player=player;
            player.MediaEnded += delegate { PostStop(session, "Broadcast ended."); };
            player.MediaFailed += delegate(MediaPlayer _, MediaPlayerFailedEventArgs args) { PostStop(session, "Playback failed. "+args.ErrorMessage); };
            player.Play(); refresh.Start(); status.Text="Connected. Use your keyboard or media keys to control playback.";
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or HttpRequestException or JsonException or OperationCanceledException or ObjectDisposedException or COMException)
        {
            // A session that Stop already ended stays as Stop left it; otherwise Stop ends it here.
            if (ReferenceEquals(active, session)) Stop(exception is OperationCanceledException ? "Timed out. Is SyleVio RadioService running?" : exception.Message);
        }
    }

    /// <summary>
    /// Runs once per sample request under a deferral, which the finally block completes on every
    /// path. A 15-second guard ends a read that stalls.
    /// </summary>
    private async void ReadSample(Broadcast session, MediaStreamSourceSampleRequest request, CancellationToken token)
    {
        using var guard=CancellationTokenSource.CreateLinkedTokenSource(token); guard.CancelAfter(TimeSpan.FromSeconds(15));
        var deferral=request.GetDeferral();
        try
        {
            // 9600 bytes is 4800 samples, 0.2 s of audio. The read returns fewer bytes only at end
            // of stream, and "& -2" drops an odd trailing byte so no half sample is sent: 9599
            // becomes 9598.
            byte[] bytes=new byte[Rate*2/5]; int length=await session.Audio!.ReadAtLeastAsync(bytes, bytes.Length, false, guard.Token) & -2;
            // Returns without setting a sample at end of stream or after Stop.
            if (length==0 || token.IsCancellationRequested) return;
            using var writer=new Windows.Storage.Streams.DataWriter();
            writer.WriteBytes(length==bytes.Length ? bytes : bytes[..length]);
            // Timestamp is samples so far over Rate: after three full reads, 14400 / 24000 = 0.6
            // s.
            var sample=MediaStreamSample.CreateFromBuffer(writer.DetachBuffer(), TimeSpan.FromSeconds(session.Samples/(double)Rate));
            // Duration divides bytes by bytes per second: 9600 / 48000 = 0.2 s.
            session.Samples += length/2; sample.Duration=TimeSpan.FromSeconds(length/48000.0); request.Sample=sample;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or COMException)
        {
            // Errors after cancellation come from Stop itself, so only others are reported.
            if (!token.IsCancellationRequested) PostStop(session, "The broadcast stopped responding.");
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// Called from playback and read threads. It skips a closed form, queues the stop on the UI
    /// thread, and stops only if this session is still active, so late events from an old session
    /// never end a newer one. InvalidOperationException covers a handle destroyed after the check.
    /// </summary>
    private void PostStop(Broadcast session, string message)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(() => { if (ReferenceEquals(active, session)) Stop(message); }); }
        catch (InvalidOperationException) { }
    }

    private void SetTrack(Broadcast session, Station station)
    {
        // Id and Live are ignored; unchanged name, artist and title skip the update.
        if (session.Display is {} old && old.Name==station.Name && old.Artist==station.Artist && old.Title==station.Title) return;
        session.Display=station;
        // Blank title or artist falls back to the station name: Artist null, Title "Song", Name
        // "Radio X" gives "Radio X — Song"; both blank give just "Radio X".
        string title=string.IsNullOrWhiteSpace(station.Title) ? station.Name : station.Title!;
        string artist=string.IsNullOrWhiteSpace(station.Artist) ? station.Name : station.Artist!;
        track.Text = title==artist ? title : $"{artist} — {title}";
        if (session.Item is not {} item) return;
        var properties=item.GetDisplayProperties();
        properties.Type=Windows.Media.MediaPlaybackType.Music;
        properties.MusicProperties.Title=title; properties.MusicProperties.Artist=artist; properties.MusicProperties.AlbumTitle=station.Name;
        item.ApplyDisplayProperties(properties);
    }

    /// <summary>
    /// Each poll gets 3 seconds. Failures are ignored and the next tick retries; the active check
    /// skips results for a session that Stop or a reconnect replaced during the await.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (active is not {} session || session.Polling) return; session.Polling=true;
        try
        {
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(session.Lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            Station? station=await Http.GetFromJsonAsync<Station>(session.StationEndpoint, timeout.Token);
            if (ReferenceEquals(active, session) && station is not null) SetTrack(session, station);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException or COMException) { }
        finally { session.Polling=false; }
    }

    private void Stop(string message)
    {
        // active is cleared before Dispose, so callbacks that PostStop queued and ConnectAsync's
        // catch see that this session is already stopped.
        refresh.Stop(); var old=active; active=null; old?.Dispose(); connect.Enabled=address.Enabled=true; stop.Enabled=false; status.Text=message;
    }
}
