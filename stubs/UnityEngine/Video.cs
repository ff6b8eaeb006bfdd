// Stand-in for Unity's video module (UnityEngine.Video). No video is decoded: preparation completes
// on the next frame and hands on a blank frame texture.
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

    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler prepareCompleted;
        /// <summary>
        /// Never read: nothing starts playing on its own, unlike Unity, which plays on awake when
        /// this is set.
        /// </summary>
        public bool playOnAwake = true;
        public bool isLooping;
        public string url;
        public VideoRenderMode renderMode;
        public VideoAudioOutputMode audioOutputMode;
        public Texture texture { get; private set; }
        public bool isPlaying { get; private set; }
        private bool _preparing;

        public void Prepare() => _preparing = true;

        private void Update()
        {
            if (!_preparing) return;
            _preparing = false;
            texture = new Texture2D(1, 1);
            prepareCompleted?.Invoke(this);
        }

        public void Play() => isPlaying = true;

        public void Stop()
        {
            _preparing = false;
            isPlaying = false;
            texture = null;
        }
    }
}
