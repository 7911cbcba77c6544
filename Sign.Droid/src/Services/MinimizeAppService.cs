using Sign.Droid.Services;
using Sign.Services;
using Xamarin.Forms;

[assembly: Dependency(typeof(MinimizeAppService))]
namespace Sign.Droid.Services
{
	/// <summary>
	/// Sends the app to the background, so the app that opened the link is shown again.
	/// </summary>
	public class MinimizeAppService : IMinimizeAppService
	{
		public void MinimizeApp()
		{
			Xamarin.Essentials.Platform.CurrentActivity.MoveTaskToBack(true);
		}
	}
}
