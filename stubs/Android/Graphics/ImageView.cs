// Stand-in for Android (Xamarin.Android's Android.Widget.ImageView): the bitmap part of the image view.
namespace Android.Widget
{
    public partial class ImageView
    {
        /// <summary>The bitmap shown, when the app set one.</summary>
        internal Android.Graphics.Bitmap Bitmap { get; private set; }

        public virtual void SetImageBitmap(Android.Graphics.Bitmap bm) => Bitmap = bm;
    }
}
