using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

/// <summary>
/// Drives the real RadioPlayer form on one UI thread, as Program.Main runs it, against a station
/// served on a free loopback port. The Windows media stand-in appends what it plays to RADIO_SINK.
/// </summary>
public sealed class RadioPlayerTests : IDisposable
{
    /// <summary>
    /// Covers both the private instance fields and the private static ParseStation that the tests
    /// reach by reflection.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Static, so every test in the class shares one message-pumping UI thread instead of starting
    /// its own.
    /// </summary>
    private static readonly Control Ui = StartUi();
    private readonly StationServer station = new();
    /// <summary>
    /// GetTempFileName creates the file empty, so Played starts at 0 and any growth comes from
    /// playback.
    /// </summary>
    private readonly string sink = Path.GetTempFileName();
    private RadioPlayer? form;

    public RadioPlayerTests() => Environment.SetEnvironmentVariable("RADIO_SINK", sink);

    public void Dispose()
    {
        // OnUi needs a result, hence the dummy 0; closing on the UI thread also ends any session
        // the form still holds.
        OnUi(() => { if (form is { IsDisposed: false }) form.Close(); return 0; });
        station.Dispose(); File.Delete(sink);
    }

    private static Control StartUi()
    {
        var ready = new TaskCompletionSource<Control>();
        // Reading Handle creates the window on this thread so Invoke can marshal to it.
        // Application.Run with no form then pumps messages for the rest of the run. WinForms needs
        // the STA apartment set before Start.
        var thread = new Thread(() => { var control = new Control(); _ = control.Handle; ready.SetResult(control); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        // Blocks until the handle exists, so no Invoke can come before the thread is ready.
        return ready.Task.Result;
    }

    private static T OnUi<T>(Func<T> action) => (T)Ui.Invoke(action);
    /// <summary>
    /// Looks fields up by name, so a rename in RadioPlayer breaks these tests at run time.
    /// </summary>
    private T Get<T>(string field) => (T)typeof(RadioPlayer).GetField(field, Private)!.GetValue(form);
    private string Text(string field) => OnUi(() => Get<Control>(field).Text);
    private bool Enabled(string field) => OnUi(() => Get<Control>(field).Enabled);
    /// <summary>
    /// The capitalised "Jazz" checks that the station is lower-cased: the requests asserted later
    /// use "jazz".
    /// </summary>
    private string Link => $"http://127.0.0.1:{station.Port}/listen?station=Jazz";

    private void Open(string? argument = null) => form = OnUi(() => { var player = new RadioPlayer(argument); player.Show(); return player; });

    private void Connect(string input)
    {
        if (form is null) Open();
        // Typing and clicking happen in one UI call, so no other UI work runs between them.
        OnUi(() => { Get<TextBox>("address").Text = input; Get<Button>("connect").PerformClick(); return 0; });
    }

    private static void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        // Polls every 50 ms and fails the test once 15 s pass without the condition holding.
        while (!condition()) { Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out"); Thread.Sleep(50); }
    }

    private void UntilConnected() => Until(() => Text("status").StartsWith("Connected."));
    private long Played => new FileInfo(sink).Length;

    [Fact]
    public void ListenLinkConnectsToItsHostAndPlaysTheStream()
    {
        Connect(Link); UntilConnected();
        Assert.Equal("Ann Lee — Blue Hour", Text("track"));
        // Server handlers add to Requests from pool threads, hence the same lock as theirs. Both
        // the station JSON and its stream must have been fetched.
        lock (station.Requests) { Assert.Contains("/api/stations/jazz", station.Requests); Assert.Contains("/api/stations/jazz/stream", station.Requests); }
        // 0x1010 is 4112, and 4112 × 0.75 gives 3084 as the first sample in the sink.
        Until(() => Played > 0);
        // The stream's 0x1010 samples arrive scaled by the starting volume of 75.
        Assert.Equal((short)(0x1010 * 0.75), BitConverter.ToInt16(File.ReadAllBytes(sink), 0));
    }

    [Fact]
    public void ArgumentConnectsOnceTheWindowIsShown()
    {
        Open(Link); UntilConnected();
        Assert.Equal(Link, Text("address"));
    }

    [Fact]
    public void RefusedInputAndFailedConnectsLeaveConnectEnabled()
    {
        // A non-HTTP scheme is refused at once, so the status can be checked without waiting.
        Connect("ftp://127.0.0.1/?station=jazz");
        Assert.Equal("Enter a local station ID or paste a complete listen link.", Text("status"));
        Assert.True(Enabled("connect"));
        // Json null makes the server answer 404, which must show up in the status.
        station.Json = null; Connect(Link);
        Until(() => Text("status").Contains("404"));
        Assert.True(Enabled("connect") && Enabled("address")); Assert.False(Enabled("stop"));
        // A lone brace is malformed JSON; the test only expects the controls to come back.
        station.Json = "{"; Connect(Link);
        Until(() => Enabled("connect"));
        // A service that accepts the connection but never answers times out.
        var silent = new TcpListener(IPAddress.Loopback, 0); silent.Start();
        Connect($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/?station=jazz");
        // The listener accepts through its backlog but never replies, so the program's own timeout
        // must fire within Until's 15 s.
        Until(() => Enabled("connect")); silent.Stop();
        Assert.StartsWith("Timed out.", Text("status"));
    }

    [Fact]
    public async Task NowPlayingFollowsTheStation()
    {
        Connect(Link); UntilConnected();
        station.Json = "{";
        // The awaited refresh reads malformed JSON. The test then expects the later valid answer
        // to reach the track label, so a failed refresh must not stop the refreshing.
        await OnUi(() => (Task)typeof(RadioPlayer).GetMethod("RefreshAsync", Private)!.Invoke(form, null));
        station.Json = """{"id":"jazz","name":"Night Jazz","live":true,"artist":"Bo Ray","title":"Late Call"}""";
        Until(() => Text("track") == "Bo Ray — Late Call");
    }

    [Fact]
    public void VolumeSliderSetsThePlayerVolume()
    {
        Connect(Link); UntilConnected();
        var player = OnUi(() =>
        {
            var volume = Get<TrackBar>("volume"); volume.Value = 20;
            // Setting Value alone raises no Scroll, so OnScroll is called directly, as a user drag
            // would.
            typeof(TrackBar).GetMethod("OnScroll", Private)!.Invoke(volume, [EventArgs.Empty]);
            // The player sits in the Player field of whatever object the form's active field
            // holds.
            var active = Get<object>("active"); return (Windows.Media.Playback.MediaPlayer)active.GetType().GetField("Player", Private)!.GetValue(active);
        });
        // A slider value of 20 becomes 0.2, compared to 3 decimal places.
        Assert.Equal(0.2, player.Volume, 3);
    }

    [Fact]
    public void StopEndsPlayback()
    {
        // Stop while connecting ends that connect, so only the next one streams.
        OnUi(() => { Connect(Link); Get<Button>("stop").PerformClick(); return 0; });
        // Connect inside OnUi runs directly on the UI thread, so Stop follows that first connect
        // before it can reach the stream.
        Connect(Link); UntilConnected(); Until(() => Played > 0);
        OnUi(() => { Get<Button>("stop").PerformClick(); return 0; });
        Assert.Equal("Stopped.", Text("status"));
        Assert.True(Enabled("connect") && Enabled("address")); Assert.False(Enabled("stop"));
        // The first pause lets a write already under way land; the length must then stay the same
        // for 700 ms, several of the server's 200 ms block intervals.
        Thread.Sleep(300); long played = Played; Thread.Sleep(700);
        Assert.Equal(played, Played);
        // Exactly one stream request means the connect stopped while connecting never opened its
        // stream.
        lock (station.Requests) Assert.Single(station.Requests, "/api/stations/jazz/stream");
    }

    [Fact]
    public void StreamEndEndsTheSession()
    {
        // With Endless false the server sends one block and closes, which must end the session.
        station.Endless = false; Connect(Link);
        Until(() => Text("status") == "Broadcast ended.");
        Assert.True(Enabled("connect"));
    }

    [Fact]
    public async Task ClosingTheWindowClosesTheStream()
    {
        Connect(Link); UntilConnected();
        OnUi(() => { form!.Close(); return 0; });
        // WhenAny returns whichever task finishes first, so this holds only if the server saw the
        // stream drop within 10 s.
        Assert.Same(station.StreamClosed.Task, await Task.WhenAny(station.StreamClosed.Task, Task.Delay(10000)));
    }

    [Fact]
    public void ParseStationKeepsOnlyAValidStationOfAnHttpLink()
    {
        static string Parse(string input)
        {
            // Reflection wraps thrown exceptions, so only a FormatException inside becomes
            // "refused"; any other exception fails the test.
            try { return ((Uri)typeof(RadioPlayer).GetMethod("ParseStation", Private)!.Invoke(null, [input])).AbsoluteUri; }
            catch (TargetInvocationException exception) when (exception.InnerException is FormatException) { return "refused"; }
        }
        // Surrounding spaces are trimmed and a bare ID is expected to resolve to the default
        // loopback host on port 8091.
        Assert.Equal("http://127.0.0.1:8091/api/stations/jazz-1", Parse("  Jazz-1 "));
        // "bad!" is skipped and the first valid value "Pop" is taken and lower-cased, so "rock" is
        // ignored. The scheme and port are kept, while the path, other parameters and fragment are
        // dropped.
        Assert.Equal("https://radio.test:8443/api/stations/pop", Parse("https://radio.test:8443/a/b?x=1&station=bad!&station=Pop&station=rock#top"));
        // Refused, in order: user info in the link, a non-HTTP scheme, an ID starting with a
        // hyphen, no station parameter, a bare ID with a leading hyphen, and empty input.
        foreach (string input in new[] { "http://me@radio.test/?station=pop", "ftp://radio.test/?station=pop", "http://radio.test/?station=-pop", "http://radio.test/", "-jazz", "" })
            Assert.Equal("refused", Parse(input));
    }

    [Fact]
    public void TrackFallsBackToTheStationName()
    {
        Open();
        string Track(string? artist, string? title) => OnUi(() =>
        {
            object Make(string type, params object?[] values) => Activator.CreateInstance(typeof(RadioPlayer).GetNestedType(type, Private)!, values);
            // Builds the private nested Broadcast and Station records through their constructors
            // and hands them to SetTrack.
            typeof(RadioPlayer).GetMethod("SetTrack", Private)!.Invoke(form, [Make("Broadcast", new Uri(Link)), Make("Station", "jazz", "Night Jazz", true, artist, title)]);
            return Get<Label>("track").Text;
        });
        Assert.Equal("Ann Lee — Blue Hour", Track("Ann Lee", "Blue Hour"));
        Assert.Equal("Night Jazz — Blue Hour", Track(null, "Blue Hour"));
        // A blank title counts as missing, and the station name fills whichever side is missing.
        Assert.Equal("Ann Lee — Night Jazz", Track("Ann Lee", " "));
        Assert.Equal("Night Jazz", Track(null, null));
    }

    /// <summary>
    /// The station: its JSON (null answers 404), and a stream of 0x1010 samples at the real-time
    /// rate, endless or one 0.2 s block long.
    /// </summary>
    private sealed class StationServer : IDisposable
    {
        /// <summary>
        /// 9600 bytes of 0x10 are 4800 little-endian 16-bit samples of 0x1010. One block every 200
        /// ms is 48000 bytes a second.
        /// </summary>
        private static readonly byte[] Block = Enumerable.Repeat((byte)0x10, 9600).ToArray();
        private readonly HttpListener listener = new();
        internal readonly int Port;
        /// <summary>
        /// Tests change these from their own thread while handlers read them on pool threads, hence
        /// volatile.
        /// </summary>
        internal volatile string? Json = """{"id":"jazz","name":"Night Jazz","live":true,"artist":"Ann Lee","title":"Blue Hour"}""";
        internal volatile bool Endless = true;
        internal readonly List<string> Requests = [];
        internal readonly TaskCompletionSource<bool> StreamClosed = new();

        internal StationServer()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so
            // HttpListener can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/"); listener.Start();
            // Each request gets its own task, so an endless stream response does not hold up the
            // JSON requests.
            Task.Run(async () => { while (true) { var context = await listener.GetContextAsync(); _ = Task.Run(() => Answer(context)); } });
        }

        private async Task Answer(HttpListenerContext context)
        {
            // Every path is recorded before answering, including those that get a 404.
            string path = context.Request.Url.AbsolutePath; lock (Requests) Requests.Add(path);
            var response = context.Response;
            try
            {
                // Json is read once, so one request sees a single value; when it is null, stream
                // requests also get 404.
                if (Json is not { } json) response.StatusCode = 404;
                else if (!path.EndsWith("/stream")) { byte[] body = Encoding.UTF8.GetBytes(json); response.ContentType = "application/json"; await response.OutputStream.WriteAsync(body, 0, body.Length); }
                else do { await response.OutputStream.WriteAsync(Block, 0, Block.Length); await Task.Delay(200); } while (Endless);
                response.Close();
            }
            catch (Exception exception) when (exception is IOException or HttpListenerException or ObjectDisposedException) { StreamClosed.TrySetResult(true); }
        }

        /// <summary>
        /// Closing the listener makes open stream writes fail, which ends their handlers.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
