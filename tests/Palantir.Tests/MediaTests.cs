/*
 * Tests the media shown during the transition: images are PNGs written into the plugin's Image
 * config folder, and a video is an empty file in its Video folder. Shown runs the FadeIn coroutine
 * to its end and reports the size of the texture on the first RawImage under Palantir_Media, or
 * null when only the background is shown. Each test puts the media type back and deletes its
 * files, since config and folders persist across tests.
 */
using System.Collections;
using System.IO;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Palantir.Core;
using Palantir.Registration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace Palantir.Tests
{
    public class MediaTests
    {
        private static readonly string ImageFolder = Path.Combine(Game.ConfigPath, "WelriDor", "Palantir", "Image");

        private static (int, int)? Shown()
        {
            // MoveNext is called until the coroutine ends, so the fade completes without Unity's
            // scheduler.
            IEnumerator fade = Media.FadeIn(0f);
            while (fade.MoveNext())
            {
            }
            Texture? shown = GameObject.Find("Palantir_Media").GetComponentsInChildren<RawImage>()[0].texture;
            return shown == null ? null : (shown.width, shown.height);
        }

        // A black PNG of the given size (the decoder does not check the chunks' CRC, left 0).
        private static void WritePng(string name, int width, int height)
        {
            // Each row is one filter byte plus one byte per pixel, all zero, so 64x32 gives 65 *
            // 32 = 2080 bytes before compression.
            MemoryStream rows = new MemoryStream();
            // leaveOpen keeps rows readable after disposal, which flushes the compressed data.
            using (ZLibStream z = new ZLibStream(rows, CompressionLevel.Fastest, true))
            {
                z.Write(new byte[(width + 1) * height]);
            }
            using BinaryWriter png = new BinaryWriter(File.Create(Path.Combine(ImageFolder, name)));
            // Standard PNG file signature.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // Width and height are 4-byte big-endian values with only the low 16 bits filled, then
            // bit depth 8 and colour type 0 (greyscale), followed by zero compression, filter and
            // interlace bytes.
            WriteChunk(png, "IHDR", new byte[] { 0, 0, (byte)(width >> 8), (byte)width, 0, 0, (byte)(height >> 8), (byte)height, 8, 0, 0, 0, 0 });
            WriteChunk(png, "IDAT", rows.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
        }

        private static void WriteChunk(BinaryWriter png, string type, byte[] data)
        {
            // PNG lengths are big-endian, so the int is byte-swapped before BinaryWriter writes it
            // little-endian.
            png.Write(BinaryPrimitives.ReverseEndianness(data.Length));
            png.Write(Encoding.ASCII.GetBytes(type));
            png.Write(data);
            png.Write(0);
        }

        [Fact]
        public void ImageIsSizedToItsFileAndNotShownTwiceInARow()
        {
            Game.Load();
            WritePng("wide.png", 64, 32);
            // The upper-case extension checks that image files are picked up regardless of case.
            WritePng("tall.PNG", 16, 48);

            (int, int)? first = Shown();
            (int, int)? second = Shown();
            Assert.Contains(first, new (int, int)?[] { (64, 32), (16, 48) });
            Assert.Contains(second, new (int, int)?[] { (64, 32), (16, 48) });
            Assert.NotEqual(first, second);
            // With two files and no repeat allowed, the third show must go back to the first
            // image.
            Assert.NotEqual(second, Shown());
            File.Delete(Path.Combine(ImageFolder, "wide.png"));
            File.Delete(Path.Combine(ImageFolder, "tall.PNG"));
        }

        [Fact]
        public void NoneOrAnEmptyFolderShowsOnlyTheBackground()
        {
            Game.Load();
            // No file in the folder yet, so only the background shows.
            Assert.Null(Shown());
            WritePng("one.png", 8, 8);
            Config.TransitionMediaType.Value = "None";
            // None hides images even with a file present.
            Assert.Null(Shown());
            Config.TransitionMediaType.Value = "Image";
            Assert.Equal((8, 8), Shown());
            File.Delete(Path.Combine(ImageFolder, "one.png"));
        }

        [Fact]
        public void AVideoPlaysOnceReadyButNotWhenTheScreenIsResetBefore()
        {
            Game.Load();
            string clip = Path.Combine(Game.ConfigPath, "WelriDor", "Palantir", "Video", "clip.mp4");
            // An empty file is enough, as only the VideoPlayer's playing state is checked.
            File.WriteAllText(clip, "");
            Config.TransitionMediaType.Value = "Video";

            Shown();
            VideoPlayer video = GameObject.Find("Palantir_Media").GetComponent<VideoPlayer>();
            // One engine step lets the prepared video start.
            Engine.Step(0.05f);
            Assert.True(video.isPlaying);
            Shown();
            // Resetting after a new show but before the next step must keep that pending video
            // from starting.
            Media.Reset();
            Engine.Step(0.05f);
            Assert.False(video.isPlaying);
            Config.TransitionMediaType.Value = "Image";
            File.Delete(clip);
        }
    }
}
