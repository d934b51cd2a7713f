/*
 * Draws a map view with an SVG course overlay over an 800 x 600 PNG map and samples two pixels.
 * This checks that the overlay is scaled to the shown map and not drawn at its own size.
 */
using System.IO;
using System.Xml;
using Android.Graphics;
using AndroidStub;
using DaveMorrisseyLabs.SubScaleView;
using MiniReader.Adapters;
using SkiaSharp;
using Svg.Skia;
using Xunit;

namespace MiniReader.Tests
{
	public class MapOverlayTests
	{
		[Fact]
		public void CourseOverlayIsFittedByTheShorterSideOnTheShownMap()
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			string map = System.IO.Path.Combine(folder, "map-1.png");
			using (var bitmap = new SKBitmap(800, 600))
			using (var file = File.Create(map))
				bitmap.Encode(SKEncodedImageFormat.Png, 100).SaveTo(file);
			var svg = new SKSvg();
			svg.Load(XmlReader.Create(new StringReader("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"400\" height=\"300\">"
				+ "<rect x=\"100\" y=\"100\" width=\"50\" height=\"50\" fill=\"#ff0000\"/></svg>")));

			MainThread.Start();
			// The view is created and given its overlay and image on the main thread, and the
			// drawing and coordinate mapping read that state.
			var view = MainThread.Invoke(() => new MapSubsamplingScaleImageView(new Android.Views.ContextThemeWrapper()));
			MainThread.Invoke(() =>
			{
				view.OverlaySvg = svg;
				view.SetImage(ImageSource.InvokeUri(map));
			});
			Bitmap frame = GraphicsHost.Draw(view);

			// The map is shown 1080 x 810 on the 1080 x 1920 screen, so the 400 x 300 course is scaled by 810 / 300.
			PointF topLeft = view.SourceToViewCoord(0, 0);
			// The red square spans 100 to 150 in SVG units, so 125 is its middle: 125 * 2.7 =
			// 337.5 px from the map's top-left. A point at 160 lies past the square's right edge
			// and must stay empty (0).
			Assert.Equal(unchecked((int)0xffff0000), frame.GetPixel((int)(topLeft.X + 125 * 2.7f), (int)(topLeft.Y + 125 * 2.7f)));
			Assert.Equal(0, frame.GetPixel((int)(topLeft.X + 160 * 2.7f), (int)(topLeft.Y + 125 * 2.7f)));
		}
	}
}
