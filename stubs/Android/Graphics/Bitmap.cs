// Stand-in for Android (Xamarin.Android's Android.Graphics Bitmap, BitmapFactory and Canvas): bitmaps are SkiaSharp
// bitmaps in Android's ARGB_8888 memory layout (R, G, B, A bytes, premultiplied), so the app's own SkiaSharp code
// can draw into LockPixels; resources and files are decoded with SkiaSharp.
using System;
using Android.Content.Res;
using SkiaSharp;

namespace Android.Graphics
{
    public sealed class Bitmap : Java.Lang.Object
    {
        internal Bitmap(SKBitmap pixels)
        {
            Pixels = pixels;
        }

        internal SKBitmap Pixels { get; }

        public int Width => Pixels.Width;

        public int Height => Pixels.Height;

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            var pixels = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            pixels.Erase(SKColors.Transparent);
            return new Bitmap(pixels);
        }

        /// <summary>The colour as ARGB.</summary>
        public int GetPixel(int x, int y) => (int)(uint)Pixels.GetPixel(x, y);

        public void SetPixel(int x, int y, Color color) => Pixels.SetPixel(x, y, new SKColor((uint)color.ToArgb()));

        public IntPtr LockPixels() => Pixels.GetPixels();

        public void UnlockPixels()
        {
        }

        public override string ToString() => "Bitmap " + Width + "x" + Height;

        public sealed class Config : Java.Lang.Object
        {
            Config()
            {
            }

            public static readonly Config Argb8888 = new Config();
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            /// <summary>Scaling to the screen's density; the stand-in decodes at the file's size either way.</summary>
            public bool InScaled { get; set; } = true;
        }

        /// <summary>The drawable or mipmap with that id, or null when it can't be decoded.</summary>
        public static Bitmap DecodeResource(Resources res, int id, Options opts)
        {
            if (!AndroidStub.ResourceTable.TryGetName(id, out string type, out string name))
                throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x8"));
            string file = AndroidStub.ResourceTable.FindFile(type, name);
            return file == null ? null : DecodeFile(file);
        }

        public static Bitmap DecodeFile(string pathName)
        {
            using (SKBitmap decoded = System.IO.File.Exists(pathName) ? SKBitmap.Decode(pathName) : null)
            {
                SKBitmap pixels = decoded?.Copy(SKColorType.Rgba8888);
                return pixels == null ? null : new Bitmap(pixels);
            }
        }
    }

    public class Canvas : Java.Lang.Object
    {
        readonly Bitmap _bitmap;

        public Canvas(Bitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public int Width => _bitmap.Width;

        public int Height => _bitmap.Height;

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            using (var canvas = new SKCanvas(_bitmap.Pixels))
                canvas.DrawBitmap(bitmap.Pixels, left, top);
        }
    }
}
