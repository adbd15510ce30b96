/*
 * Builds frozen WPF bitmaps from images embedded in an assembly: either the library that holds
 * ResourceLoader, or the assembly of a given type.
 */
using System;

using Velsavel.Data.Types;
using System.Windows.Media.Imaging;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public class Loaders
	{
		public static BitmapImage LoadEmbeddedImageFromVelsavelLib(string resourceFileName)
		{
			var bmp = new BitmapImage();
			bmp.BeginInit();
			bmp.StreamSource = global::Xamarin.Velsavel.ResourceLoader.GetEmbeddedResourceStream(typeof(global::Xamarin.Velsavel.ResourceLoader).Assembly, resourceFileName);
			// OnLoad decodes the whole image during EndInit, so the stream can be disposed right
			// after; Freeze makes the bitmap read-only so it can be shared across threads.
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			bmp.EndInit();
			bmp.StreamSource.Dispose();
			bmp.Freeze();

			return bmp;
		}

		public static BitmapImage LoadEmbeddedImageFromVelsavelLib(Type asmType, string resourceFileName)
		{
			var bmp = new BitmapImage();
			bmp.BeginInit();
			bmp.StreamSource = global::Xamarin.Velsavel.ResourceLoader.GetEmbeddedResourceStream(asmType.Assembly, resourceFileName);
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			bmp.EndInit();
			bmp.StreamSource.Dispose();
			bmp.Freeze();

			return bmp;
		}
	}

}
