// Stand-in for the Windows media APIs, which exist only on Windows: the audio device and the system
// media controls, with only the types and members that src/Program.cs calls. MediaPlayer plays the
// samples of a MediaStreamSource in real time and appends their PCM, scaled by Volume, to the file
// that the RADIO_SINK environment variable names; display properties are printed on standard output.
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;

namespace Windows.Foundation
{
    /// <summary>
    /// DetachBuffer here returns a byte array and empties the writer, whereas the Windows
    /// DataWriter returns an IBuffer.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media
{
    public enum MediaPlaybackType { Unknown, Music }
}

namespace Windows.Storage.Streams
{
    public sealed class DataWriter : IDisposable
    {
        private readonly MemoryStream bytes = new();
        public void WriteBytes(byte[] value) => bytes.Write(value, 0, value.Length);
        public byte[] DetachBuffer() { var buffer=bytes.ToArray(); bytes.SetLength(0); return buffer; }
        public void Dispose() => bytes.Dispose();
    }
}

namespace Windows.Media.MediaProperties
{
    public sealed record AudioEncodingProperties(uint SampleRate, uint ChannelCount, uint BitsPerSample)
    {
        public static AudioEncodingProperties CreatePcm(uint sampleRate, uint channelCount, uint bitsPerSample) => new(sampleRate, channelCount, bitsPerSample);
    }
}

namespace Windows.Media.Core
{
    public sealed class AudioStreamDescriptor(AudioEncodingProperties encodingProperties) { public AudioEncodingProperties EncodingProperties => encodingProperties; }
    public sealed class MediaSource(MediaStreamSource source)
    {
        internal MediaStreamSource StreamSource => source;
        public static MediaSource CreateFromMediaStreamSource(MediaStreamSource source) => new(source);
    }

    public sealed class MediaStreamSource(AudioStreamDescriptor descriptor)
    {
        public AudioStreamDescriptor Descriptor => descriptor;
        /// <summary>
        /// BufferTime is stored but never read in this stub, unlike Windows, where it sets how much
        /// media the source buffers ahead of playback.
        /// </summary>
        public TimeSpan BufferTime { get; set; }
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceStartingEventArgs>? Starting;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs>? SampleRequested;
        internal void Start() => Starting?.Invoke(this, new());
        // A handler that took a deferral holds the request open until it completes the deferral.
        internal MediaStreamSample? Next(CancellationToken token)
        {
            var args=new MediaStreamSourceSampleRequestedEventArgs(); SampleRequested?.Invoke(this, args);
            args.Request.Completed.Wait(token); return args.Request.Sample;
        }
    }

    public sealed class MediaStreamSourceStartingEventArgs { public MediaStreamSourceStartingRequest Request { get; } = new(); }
    public sealed class MediaStreamSourceStartingRequest { public TimeSpan? StartPosition; public void SetActualStartPosition(TimeSpan position) => StartPosition=position; }
    public sealed class MediaStreamSourceSampleRequestedEventArgs { public MediaStreamSourceSampleRequest Request { get; } = new(); }
    public sealed class MediaStreamSourceSampleRequest
    {
        internal readonly ManualResetEventSlim Completed = new(true);
        public MediaStreamSample? Sample { get; set; }
        public MediaStreamSourceSampleRequestDeferral GetDeferral() { Completed.Reset(); return new(Completed); }
    }
    public sealed class MediaStreamSourceSampleRequestDeferral(ManualResetEventSlim completed) { public void Complete() => completed.Set(); }

    public sealed class MediaStreamSample(byte[] buffer, TimeSpan timestamp)
    {
        internal byte[] Buffer => buffer;
        public TimeSpan Timestamp => timestamp;
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// CreateFromBuffer takes a byte array here, whereas the Windows method takes an IBuffer.
        /// </summary>
        public static MediaStreamSample CreateFromBuffer(byte[] buffer, TimeSpan timestamp) => new(buffer, timestamp);
    }
}

namespace Windows.Media.Playback
{
    public sealed class MediaPlaybackItem(MediaSource source)
    {
        private readonly MediaItemDisplayProperties display = new();
        internal MediaSource Source => source;
        public MediaItemDisplayProperties GetDisplayProperties() => display;
        // The system media controls show what is playing; here it goes to standard output.
        public void ApplyDisplayProperties(MediaItemDisplayProperties properties)
            => Console.WriteLine($"Media controls: {properties.MusicProperties.Title} | {properties.MusicProperties.Artist} | {properties.MusicProperties.AlbumTitle}");
    }
    public sealed class MediaItemDisplayProperties { public MediaPlaybackType Type { get; set; } public MusicDisplayProperties MusicProperties { get; } = new(); }
    public sealed class MusicDisplayProperties { public string? Title { get; set; } public string? Artist { get; set; } public string? AlbumTitle { get; set; } }
    public sealed class MediaPlayerFailedEventArgs(string errorMessage) { public string ErrorMessage => errorMessage; }

    public sealed class MediaPlayer : IDisposable
    {
        private readonly CancellationTokenSource lifetime = new();
        public MediaPlaybackItem? Source { get; set; }
        public double Volume { get; set; } = 1;
        public event TypedEventHandler<MediaPlayer, object?>? MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs>? MediaFailed;

        // Events are raised on a background thread, as on Windows.
        public void Play() => Task.Run(() =>
        {
            try
            {
                var source=Source!.Source.StreamSource; var sink=Environment.GetEnvironmentVariable("RADIO_SINK"); source.Start();
                while (source.Next(lifetime.Token) is {} sample)
                {
                    if (sink is {Length: >0})
                    {
                        byte[] pcm=(byte[])sample.Buffer.Clone();
                        for (int index=0; index+1<pcm.Length; index+=2) { short value=(short)(BitConverter.ToInt16(pcm, index)*Volume); pcm[index]=(byte)value; pcm[index+1]=(byte)(value>>8); }
                        using var file=new FileStream(sink, FileMode.Append); file.Write(pcm, 0, pcm.Length);
                    }
                    if (lifetime.Token.WaitHandle.WaitOne(sample.Duration)) return;
                }
                if (!lifetime.IsCancellationRequested) MediaEnded?.Invoke(this, null);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception exception) { MediaFailed?.Invoke(this, new(exception.Message)); }
        });

        public void Dispose() => lifetime.Cancel();
    }
}
