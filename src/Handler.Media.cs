using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BriviZa
{
	/// <summary>
	/// The WPF members of Handler, apart so that the tests compile Handler.cs without WPF.
	/// </summary>
	public static partial class Handler
	{
		public static MediaPlayer MediaPlayer = new MediaPlayer();
		public static List<BitmapImage> Images = new List<BitmapImage>();
	}
}
