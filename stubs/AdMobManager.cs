// Stand-in for the ad service, which these machines lack: it keeps whether the banner is shown
// and prints a line when that changes. No ads.
using System;

public static class AdMobManager
{
	public static bool bannerShown;

	public static void ShowBanner() => SetBanner(true);

	public static void HideBanner() => SetBanner(false);

	static void SetBanner(bool shown)
	{
		if (shown != bannerShown)
			Console.WriteLine(shown ? "banner shown" : "banner hidden");
		bannerShown = shown;
	}
}
