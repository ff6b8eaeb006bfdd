// Stand-in for Unity's video module (UnityEngine.Video). No video is decoded: Prepare hands on a
// blank frame texture at once.
namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly
    }

    public enum VideoAudioOutputMode
    {
        None, AudioSource, Direct, APIOnly
    }

    public class VideoPlayer : Component
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler prepareCompleted;
        public bool playOnAwake = true;
        public bool isLooping;
        public string url;
        public VideoRenderMode renderMode;
        public VideoAudioOutputMode audioOutputMode;
        public Texture texture { get; private set; }
        public bool isPlaying { get; private set; }

        public void Prepare()
        {
            texture = new Texture2D(1, 1);
            prepareCompleted?.Invoke(this);
        }

        public void Play() => isPlaying = true;

        public void Stop()
        {
            isPlaying = false;
            texture = null;
        }
    }
}
