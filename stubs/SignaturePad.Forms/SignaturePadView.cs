// Stand-in for SignaturePad.Forms: the view with the properties and events the XAML sets. Strokes
// come from the screen's sign command; GetImageStreamAsync draws them to PNG with SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat { Png, Jpeg }

    public class SignaturePadView : ContentView
    {
        readonly List<Point[]> strokes = new List<Point[]>();

        public string ClearText { get; set; }
        public string CaptionText { get; set; }
        public string PromptText { get; set; }
        public float SignatureLineWidth { get; set; }
        public float StrokeWidth { get; set; } = 2;
        public Color StrokeColor { get; set; } = Color.Black;

        public event EventHandler StrokeCompleted;
        public event EventHandler Cleared;

        public void AddStroke(IEnumerable<Point> points)
        {
            strokes.Add(points.ToArray());
            StrokeCompleted?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            strokes.Clear();
            Cleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The strokes on a transparent background, cropped to them (with half a stroke's margin)
        /// when shouldCrop is set, else on the pad's requested size.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, bool shouldCrop = true, bool keepAspectRatio = true)
        {
            // This stub ignores keepAspectRatio, which SignaturePad.Forms takes into account when
            // sizing the image; here the size comes only from the stroke bounds or the requested
            // size.
            var points = strokes.SelectMany(s => s).ToList();
            if (points.Count == 0)
                return Task.FromResult<Stream>(null);
            float margin = StrokeWidth / 2 + 1;
            var bounds = shouldCrop
                ? new SKRect((float)points.Min(p => p.X) - margin, (float)points.Min(p => p.Y) - margin, (float)points.Max(p => p.X) + margin, (float)points.Max(p => p.Y) + margin)
                : new SKRect(0, 0, (float)WidthRequest, (float)HeightRequest);
            using (var surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height))))
            using (var paint = new SKPaint { Color = StrokeColor.ToSKColor(), StrokeWidth = StrokeWidth, IsStroke = true, IsAntialias = true, StrokeCap = SKStrokeCap.Round })
            {
                surface.Canvas.Clear(SKColors.Transparent);
                surface.Canvas.Translate(-bounds.Left, -bounds.Top);
                foreach (var stroke in strokes)
                {
                    using (var path = new SKPath())
                    {
                        path.MoveTo((float)stroke[0].X, (float)stroke[0].Y);
                        foreach (var p in stroke.Skip(1))
                            path.LineTo((float)p.X, (float)p.Y);
                        surface.Canvas.DrawPath(path, paint);
                    }
                }
                var stream = new MemoryStream();
                using (var image = surface.Snapshot())
                    image.Encode(format == SignatureImageFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 100).SaveTo(stream);
                stream.Position = 0;
                return Task.FromResult<Stream>(stream);
            }
        }
    }

    static class ColorExtensions
    {
        public static SKColor ToSKColor(this Color color) =>
            new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }
}
