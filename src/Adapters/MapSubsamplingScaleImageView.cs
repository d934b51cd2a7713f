/*
 * Adds an SVG overlay on top of a zoomable, tiled image view and keeps it lined up with the image.
 * Setting OverlaySvg stores the picture and asks for a redraw. On each draw, after the base image,
 * the overlay is drawn with SkiaSharp into a bitmap the size of the canvas, scaled to the image's
 * current on-screen size and moved to the image's top-left corner, and that bitmap is then drawn
 * onto the canvas.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using DaveMorrisseyLabs.SubScaleView;
using MiniReader.Application;
using SkiaSharp;
using Svg.Skia;
using System;

namespace MiniReader.Adapters
{
    public class MapSubsamplingScaleImageView : SubsamplingScaleImageView
    {
        private const string TAG = nameof(MapSubsamplingScaleImageView);
        
        public MapSubsamplingScaleImageView(Context context) : base(context)
        {
        }

        public MapSubsamplingScaleImageView(Context context, IAttributeSet attr) : base(context, attr)
        {
        }

        public MapSubsamplingScaleImageView(IntPtr refer, JniHandleOwnership handleOwnership) : base(refer, handleOwnership)
        {
        }

        private SKSvg _overlaySvg;
        public SKSvg OverlaySvg
        {
            get => _overlaySvg;
            set
            {
                _overlaySvg = value;
                Invalidate();
            }
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            // Until the image is ready its source size and coordinate mapping are not yet known,
            // so no overlay is drawn.
            if (!IsReady)
            {
                return;
            }

            if (_overlaySvg!=null)
            {
                float ovlWidth = _overlaySvg.Picture.CullRect.Width;
                float ovlHeight = _overlaySvg.Picture.CullRect.Height;

                // These corners give the image's current on-screen extent, which changes as the
                // user zooms and pans.
                PointF topLeft = SourceToViewCoord(0, 0);
                PointF bottomRight = SourceToViewCoord(SWidth, SHeight);
                // The scale compares the shorter sides of the on-screen image and of the SVG
                // picture; for example, an image shown 1000 by 500 pixels with a 400 by 200 SVG
                // gives 500 / 200 = 2.5.
                float viewmd = Math.Min(bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
                float outmd = Math.Min(ovlWidth, ovlHeight);
                var ratio = viewmd /outmd;

                using (Bitmap bmp = Bitmap.CreateBitmap(canvas.Width, canvas.Height, Bitmap.Config.Argb8888))
                {
                    try
                    {
                        // Skia draws straight into the bitmap's locked pixels, four bytes per
                        // pixel, so each row is canvas.Width * 4 bytes long.
                        using (var surface = SKSurface.Create(new SKImageInfo(canvas.Width, canvas.Height, SKColorType.Rgba8888, SKAlphaType.Premul), bmp.LockPixels(), canvas.Width * 4))
                        {
                            var skcanvas = surface.Canvas;
                            skcanvas.Scale(ratio, ratio);
                            // The offset is divided by the ratio because the canvas is already
                            // scaled, so the picture's origin lands on topLeft in view pixels.
                            skcanvas.DrawPicture(_overlaySvg.Picture, topLeft.X / ratio, topLeft.Y / ratio);
                        }
                    }
                    finally
                    {
                        // Pixels are unlocked in finally, so a failed Skia draw still releases the
                        // bitmap before it is drawn and disposed.
                        bmp.UnlockPixels();
                    }

                    canvas.DrawBitmap(bmp, 0, 0, null);
                }
            }
        }
    }
}
