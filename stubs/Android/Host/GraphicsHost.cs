// Stand-in for the phone's display of pictures: draws a map view as Android would on a frame (running the view's
// OnDraw on a screen-sized bitmap), and gives the bitmap an image view shows.
using Android.Graphics;
using DaveMorrisseyLabs.SubScaleView;

namespace AndroidStub
{
    public static class GraphicsHost
    {
        /// <summary>The frame the view draws, on the main thread.</summary>
        public static Bitmap Draw(SubsamplingScaleImageView view) => MainThread.Invoke(() =>
        {
            Bitmap frame = Bitmap.CreateBitmap(view.ViewWidth, view.ViewHeight, Bitmap.Config.Argb8888);
            view.DrawFrame(new Canvas(frame));
            return frame;
        });

        /// <summary>The bitmap the image view shows, or null.</summary>
        public static Bitmap ImageOf(Android.Widget.ImageView view) => view.Bitmap;
    }
}
