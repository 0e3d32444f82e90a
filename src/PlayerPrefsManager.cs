using UnityEngine;

public static class PlayerPrefsManager
{
	public static bool GetTrail()
	{
		// The trail is on until the player turns it off.
		return PlayerPrefs.GetInt("Trail", 1) == 1;
	}

	public static void SetTrail(bool trail)
	{
		PlayerPrefs.SetInt("Trail", trail ? 1 : 0);
		PlayerPrefs.Save();
	}

	public static void SetLevel(int level)
	{
		PlayerPrefs.SetInt("Level", level);
		PlayerPrefs.Save();
	}
}
