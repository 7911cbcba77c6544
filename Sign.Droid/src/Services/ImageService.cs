/*
 * Measures image files without decoding their pixels, and scales images from streams to fit given
 * bounds, either alone or centered on a transparent canvas of exactly those bounds. Both stream
 * methods decode with BitmapFactory, scale through _ResizeImage and encode to PNG through
 * _GetStreamFromBitmap.
 */
using System.IO;
using Android.Graphics;
using Xamarin.Forms;
using Sign.Droid.Services;
using Sign.Services;

[assembly: Dependency(typeof(ImageService))]
namespace Sign.Droid.Services
{
	public class ImageService : IImageService
    {
		public Size GetImageSize(string src)
		{
			try
			{
				var size = new Size();
				// InJustDecodeBounds makes DecodeFile fill only OutWidth and OutHeight and return
				// null, which the using statement accepts.
				var options = new BitmapFactory.Options
				{
					InJustDecodeBounds = true
				};
				using (options)
				using (BitmapFactory.DecodeFile(src, options))
				{
					size = new Size(options.OutWidth, options.OutHeight);
				}
				return size;
			}
			catch
			{
				// Any failure, such as an unreadable path, yields a zero size instead of throwing.
				return Size.Zero;
			}
		}

		public Stream CenterImage(Stream src, int width, int height)
		{
			var destImage = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
			destImage.EraseColor(Android.Graphics.Color.Transparent);

			var canvas = new Canvas(destImage);
			
			var originalImage = BitmapFactory.DecodeStream(src);
			var resizedBitmap = _ResizeImage(originalImage, width, height);

            // Integer division runs before the float conversion: canvas width 101 and scaled width
            // 50 give 50 - 25 = 25.
            float left = width / 2 - resizedBitmap.Width / 2;
            float top = height / 2 - resizedBitmap.Height / 2;

            canvas.DrawBitmap(resizedBitmap, left, top, null);
            using (destImage)
            using (originalImage)
            using (resizedBitmap)
                return _GetStreamFromBitmap(destImage);
		}

		public Stream ResizeImage(Stream src, int maxWidth, int maxHeight)
		{
			var originalImage = BitmapFactory.DecodeStream(src);
			var resizedBitmap = _ResizeImage(originalImage, maxWidth, maxHeight);
			using (originalImage)
			using (resizedBitmap)
				return _GetStreamFromBitmap(resizedBitmap);
		}

		private Stream _GetStreamFromBitmap(Bitmap src)
		{
			var stream = new MemoryStream();
            src.Compress(Bitmap.CompressFormat.Png, 100, stream);
			// Rewound so the caller, who owns the stream, reads the PNG from its start.
			stream.Seek(0, SeekOrigin.Begin);
			return stream;
        }

		private Bitmap _ResizeImage(Bitmap src, int maxWidth, int maxHeight)
		{
			int originalWidth = src.Width;
			int originalHeight = src.Height;

			int newWidth, newHeight;

			var aspectRatio = (float)originalWidth / originalHeight;

			// Bounds 200x100 (ratio 2) and a 400x400 image (ratio 1) take this branch: 100x100;
			// smaller images are enlarged.
			if ((float)maxWidth / maxHeight > aspectRatio)
			{
				newWidth = (int)(originalWidth * (float)maxHeight / originalHeight);
				newHeight = maxHeight;
			}
			else
			{
				newWidth = maxWidth;
				newHeight = (int)(originalHeight * (float)maxWidth / originalWidth);
			}

			return Bitmap.CreateScaledBitmap(src, newWidth, newHeight, false);
		}
	}
}
