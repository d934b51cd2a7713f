// Stand-in for DaveMorrisseyLabs.SubScaleView (subsampling-scale-image-view): a view that holds its image source,
// reads the image's size and shows it fitted inside the screen, centred; it maps source to view coordinates with
// that scale. It draws nothing itself: AndroidStub.GraphicsHost.Draw runs the app's OnDraw on a bitmap.
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using SkiaSharp;

namespace DaveMorrisseyLabs.SubScaleView
{
    public class ImageSource : Java.Lang.Object
    {
        ImageSource(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        /// <summary>An image file by its URI ("file:///...") or path.</summary>
        public static ImageSource InvokeUri(string uri)
            => new ImageSource(uri.StartsWith("file://", StringComparison.Ordinal) ? new Uri(uri).LocalPath : uri);
    }

    public class SubsamplingScaleImageView : View
    {
        public SubsamplingScaleImageView(Context context) : base(context)
        {
        }

        public SubsamplingScaleImageView(Context context, IAttributeSet attr) : base(context, attr)
        {
        }

        protected SubsamplingScaleImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>Whether the image's size is known, so that coordinates can be mapped.</summary>
        public bool IsReady { get; private set; }

        public int SWidth { get; private set; }

        public int SHeight { get; private set; }

        public float Scale { get; private set; }

        internal ImageSource Source { get; private set; }

        internal int ViewWidth => Resources.DisplayMetrics.WidthPixels;

        internal int ViewHeight => Resources.DisplayMetrics.HeightPixels;

        public void SetImage(ImageSource imageSource)
        {
            Source = imageSource;
            using (SKCodec codec = SKCodec.Create(imageSource.Path))
            {
                IsReady = codec != null;
                SWidth = codec?.Info.Width ?? 0;
                SHeight = codec?.Info.Height ?? 0;
            }
            Scale = IsReady ? Math.Min((float)ViewWidth / SWidth, (float)ViewHeight / SHeight) : 0;
        }

        public PointF SourceToViewCoord(float sx, float sy)
            => new PointF(sx * Scale + (ViewWidth - SWidth * Scale) / 2, sy * Scale + (ViewHeight - SHeight * Scale) / 2);

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        internal void DrawFrame(Canvas canvas) => OnDraw(canvas);
    }
}
