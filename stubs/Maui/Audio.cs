// Stand-in for Plugin.Maui.Audio: the player reads the stream and prints which sound it plays.
namespace Plugin.Maui.Audio
{
    public interface IAudioPlayer : IDisposable
    {
        bool IsPlaying { get; }
        bool Loop { get; set; }
        double Volume { get; set; }
        void Play();
        void Stop();
    }

    public interface IAudioManager { IAudioPlayer CreatePlayer(Stream audioStream); }

    public class AudioManager : IAudioManager
    {
        public static IAudioManager Current { get; } = new AudioManager();
        public IAudioPlayer CreatePlayer(Stream audioStream) => new Player(audioStream);

        sealed class Player : IAudioPlayer
        {
            readonly string FName;
            public Player(Stream AStream)
            {
                FName = (AStream as FileStream)?.Name is string s ? Path.GetFileName(s) : "stream";
                AStream.CopyTo(Stream.Null);
                AStream.Dispose();
            }
            /// <summary>
            /// Always false in this stub, and Play only prints the sound's name, whereas
            /// Plugin.Maui.Audio really plays the audio and reports playback here.
            /// </summary>
            public bool IsPlaying => false;
            public bool Loop { get; set; }
            public double Volume { get; set; } = 1;
            public void Play() => Console.WriteLine($"[sound] {FName}");
            public void Stop() { }
            public void Dispose() { }
        }
    }
}
