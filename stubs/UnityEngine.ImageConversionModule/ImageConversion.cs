// Stand-in for Unity's ImageConversion module: decodes PNG and JPEG files with StbImageSharp.
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// Sizes the texture to the image and loads its pixels; false for data that is no image.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (System.Exception)
            {
                return false;
            }
            tex.Reinitialize(image.Width, image.Height);
            tex.LoadRawTextureData(image.Data);
            return true;
        }
    }
}
