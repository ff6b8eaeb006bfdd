// Stand-in for Unity's UI module (UnityEngine.UI): the graphics hold their colours and images.
namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class CanvasScaler : Component
    {
    }

    public class GraphicRaycaster : Component
    {
    }
}
