/*
 * Drives the game through Program.Main with command-line steps, then checks the console lines the
 * engine prints and the live scene reached through Program.manager. Run points Console at a fresh
 * StringWriter each time, so its text holds only that run. Frames runs more frames into that same
 * buffer and returns it whole. Count matches whole lines only, so "text Timer: 1" never counts a
 * "text Timer: 10" line. Masses, Placed and Planet pick bodies out of the Manager's hierarchy in
 * order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The game keeps static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
	/// <summary>
	/// Shared by Run and Frames, so frames run after Main print into the run's buffer.
	/// </summary>
	static StringWriter output;

	// Runs the example with these arguments; what it and later frames print lands in output.
	static string Run(params string[] args)
	{
		Console.SetOut(output = new StringWriter());
		// Main returns 2 on any argument it cannot parse, so this also checks the arguments.
		Assert.Equal(0, Program.Main(args));
		return output.ToString();
	}

	static string Frames(int count)
	{
		for (int i = 0; i < count; i++)
			Engine.Frame();
		return output.ToString();
	}

	/// <summary>
	/// "\r?" allows Windows line ends, since $ in multiline mode matches only before "\n".
	/// </summary>
	static int Count(string text, string line) => Regex.Matches(text, "^" + Regex.Escape(line) + "\r?$", RegexOptions.Multiline).Count;

	static Mass[] Masses() => Program.manager.GetComponentsInChildren<Mass>();
	/// <summary>
	/// Waiting palette items are inactive (see StartLaysOutTheLevel), so only level bodies and
	/// dropped items count.
	/// </summary>
	static Mass[] Placed() => Masses().Where(m => m.isFixed && m.isActive).ToArray();
	/// <summary>
	/// Planets are the unfixed masses, indexed in hierarchy order.
	/// </summary>
	static Mass Planet(int index = 0) => Masses().Where(m => !m.isFixed).ElementAt(index);

	[Fact]
	public void StartLaysOutTheLevel()
	{
		string text = Run("13");

		Assert.Equal(new[] { 3f, -3f, 0f, 0f }, Placed().Select(m => m.transform.position.x));
		Assert.Equal(2, Placed().Count(m => m.attractiveForce < 0));
		Assert.True(Placed().All(m => m.GetComponentInChildren<DragManager>().released));
		Assert.Equal(-2, Planet().v0y, 1);
		Mass waiting = Assert.Single(Program.manager.ToAdd.GetComponentsInChildren<Mass>());
		Assert.True(waiting.attractiveForce < 0 && !waiting.isActive);
		Assert.Equal(1, Count(text, "text Level: LEVEL 13"));
		Assert.Equal(1, Count(text, "text Timer: 10"));
		Assert.Equal(1, Count(text, "text RepulsorCount: 1"));
		Assert.Equal(1, Count(text, "hidden AttractorCount"));
	}

	[Fact]
	public void PlacingTheLastItemStartsTheCountdown()
	{
		string text = Run("8", "12.46,-9.03", "wait=1.1");
		// Level 8's palette holds an attractor and a repulsor. Placing only the first lets 55
		// frames pass with no tick.
		Assert.Equal(1, Count(text, "text AttractorCount: 0"));
		Assert.Equal(1, Count(text, "hidden AttractorCount"));
		Assert.Equal(1, Count(text, "text Position: 12.5 : -9"));
		// A drop away from other bodies lands exactly at the pointer.
		Assert.Equal(new Vector3(12.46f, -9.03f, 0), Placed()[0].transform.position);
		Assert.Equal(0, Count(text, "text Timer: 9"));

		text = Run("8", "12.46,-9.03", "-14,9", "wait=1.1");
		Assert.Equal(1, Count(text, "text RepulsorCount: 0"));
		Assert.Equal(1, Count(text, "text Timer: 9"));
	}

	[Fact]
	public void PlacedAndLevelBodiesAreNotPickedUpAgain()
	{
		string before = Run("1", "12,-8");
		foreach (Mass body in Placed())
			body.gameObject.SendMessage("OnMouseDown");

		// No line is printed and no drag begins: DragManager returns for released bodies before
		// any pick-up event fires.
		Assert.Equal(before, output.ToString());
		Assert.All(Placed(), m => Assert.False(m.GetComponentInChildren<DragManager>().isDragging));
	}

	[Fact]
	public void DropIsPushedAwayFromPlacedBodies()
	{
		// Onto the centre body, then exactly onto the body just placed, then 0.3 beside the centre.
		Run("10", "0,0", "1.6,1.6", "0.3,0");

		Vector3[] placed = Placed().Select(m => m.transform.position).ToArray();
		// The drop onto the centre body ends at (1.6, 1.6).
		Assert.Equal(new Vector3(1.6f, 1.6f, 0), placed[0]);
		// Dropped onto that body, the next one moves further out along the same diagonal.
		Assert.True(placed[1].x == placed[1].y && placed[1].x > 1.6f);
		// Dropped 0.3 right of the centre, the third is pushed straight along +x.
		Assert.True(placed[2].y == 0 && placed[2].x > 0);
		foreach (Vector3 a in placed)
			Assert.All(placed.Where(b => b != a), b => Assert.True((a - b).magnitude >= 1.2f));
	}

	[Fact]
	public void PlacedBodiesPullOrPushThePlanets()
	{
		// Round the centre attractor the planet keeps its radius of 2; the waiting palette item
		// pulls nothing.
		Run("1", "wait=1");
		Vector3 position = Planet().transform.position;
		Assert.Equal(2, position.magnitude, 1);
		// Speed 2 on radius 2 turns 1 radian a second, so after about 1.04 s x/2 is near
		// sin(1.04).
		Assert.Equal(Math.Sin(1.04), position.x / 2, 1);

		// Without the repulsor the planet would reach y 2 - 0.5 s.
		Run("7", "wait=1");
		Assert.True(Planet().transform.position.y > 2.2f);
	}

	[Fact]
	public void PlanetStepAndDamping()
	{
		Run("1");
		Mass planet = Planet();
		// Cleared so that the step runs whatever state the level's start left behind.
		planet.levelDone = false;
		planet.transform.position = Vector3.zero;
		planet.v0x = 2;
		planet.v0y = 0;
		planet.inertia = 0.5f;

		// Traced with t 0.02: v1y = -2 * 0.02 = -0.04, ds = (2 * 0.02, 0.5 * -2 * 0.0004) = (0.04,
		// -0.0004), then inertia 0.5 halves v1 to (1, -0.02).
		planet.UpdateForces(0, -2);

		Assert.Equal(new Vector3(0.04f, -0.0004f, 0), planet.transform.position);
		Assert.Equal(-0.04f, planet.v1y, 5);
		Assert.Equal(1f, planet.v0x, 5);
		Assert.Equal(-0.02f, planet.v0y, 5);

		planet.levelDone = true;
		// With levelDone set, the step returns at once and the position stays put.
		planet.UpdateForces(0, -2);
		Assert.Equal(new Vector3(0.04f, -0.0004f, 0), planet.transform.position);
	}

	[Fact]
	public void RotatingLevelTurnsPlacedBodies()
	{
		Run("22", "14,9", "wait=1");

		// 5 degrees a second, counter-clockwise about the centre, over the 52 frames since the start.
		Mass levelBody = Placed()[1];
		Vector3 position = levelBody.transform.position;
		Assert.Equal(2, position.magnitude, 3);
		Assert.Equal(5.2, Math.Atan2(position.y, position.x) * 180 / Math.PI, 1);
		// The body dropped at (14, 9) has turned too, being fixed and active.
		Assert.NotEqual(new Vector3(14, 9, 0), Placed()[0].transform.position);
		// The second palette item, not yet active, keeps ToAdd's position, since Mass.Update turns
		// only active fixed bodies.
		Assert.Equal(new Vector3(-12, -8, 0), Program.manager.ToAdd.GetComponentsInChildren<Mass>()[1].transform.position);
	}

	[Fact]
	public void CountdownWinsAndLoadsTheNextLevel()
	{
		// 11.2 s is 560 frames, enough for the ten-second countdown and the win.
		string text = Run("1", "14,9", "wait=11.2");

		Assert.Equal(10, Count(text, "sound TimerTick: tick"));
		// (\d) takes a single digit, so the starting 10 is left out and the ticks read 9 down to 0
		// in print order.
		Assert.Equal("9876543210", string.Concat(Regex.Matches(text, "text Timer: (\\d)\r?$", RegexOptions.Multiline).Select(m => m.Groups[1].Value)));
		Assert.Equal(1, Count(text, "animation LevelCleared: WinText"));
		// The win raises the level in Common and saves it, then Game reloads at level 2.
		Assert.Equal(2, Common.LevelStarted);
		Assert.Equal(2, PlayerPrefs.GetInt("Level"));
		Assert.Equal(1, Count(text, "text Level: LEVEL 2"));
	}

	[Fact]
	public void HittingABodyLosesAndReloads()
	{
		// Shown first, so the loss can be seen hiding it.
		AdMobManager.ShowBanner();
		// (0, 2) is the planet's start on level 1, so the dropped body is hit at once.
		string text = Run("1", "0,2", "wait=0.2");

		Assert.False(AdMobManager.bannerShown);
		Assert.Equal(1, Count(text, "sound Explosion: explosion"));
		Vector3 shaken = Program.manager.camera.transform.position;
		// The shake moves x and y but keeps the camera's z of -10.
		Assert.True(shaken.x != 0 && shaken.z == -10 && shaken.magnitude < 15);
		Frames(1);
		Assert.NotEqual(shaken, Program.manager.camera.transform.position);

		text = Frames(5);
		Assert.Equal(1, Count(text, "sound Explosion: explosion"));
		// The buffer still holds the run's first LEVEL 1 line, so 2 means one reload within five
		// frames, with the explosion heard only once.
		Assert.Equal(2, Count(text, "text Level: LEVEL 1"));
	}

	[Fact]
	public void LeavingTheFieldLoses()
	{
		// The centre repulsor drives the planet out through the top edge.
		Run("7");
		Vector3 before;
		do
		{
			before = Planet().transform.position;
			Frames(1);
		}
		while (Count(output.ToString(), "sound Explosion: explosion") == 0);

		// The loss comes on the frame the planet passes y 10, the field's half height Common.y.
		Assert.True(before.y <= 10 && Planet().transform.position.y > 10);
	}

	[Fact]
	public void TrailButtonFlipsAndIsKept()
	{
		// The preference lives in PlayerPrefs.txt across runs, so the test starts from whatever is
		// saved and flips it back at the end.
		bool saved = PlayerPrefsManager.GetTrail();
		Run("1", "trail");
		Assert.Equal(!saved, Planet().GetComponentInChildren<TrailRenderer>().enabled);
		Assert.Equal(!saved, PlayerPrefsManager.GetTrail());

		// A fresh run reads the flipped value.
		Run("1");
		Assert.Equal(!saved, Planet().GetComponentInChildren<TrailRenderer>().enabled);
		Run("1", "trail");
		Assert.Equal(saved, PlayerPrefsManager.GetTrail());
	}

	[Fact]
	public void RestartButtonReloadsTheLevel()
	{
		string text = Run("1", "14,9", "restart", "wait=0.1");

		// One load at the start and one for the restart.
		Assert.Equal(2, Count(text, "scene Game"));
		// The palette item placed before the restart is waiting again.
		Assert.False(Assert.Single(Program.manager.ToAdd.GetComponentsInChildren<Mass>()).isActive);
	}

	[Fact]
	public void ExitButtonHidesTheBannerAndLoadsIntro()
	{
		// Main's steps stop once Intro loads, so the final wait never runs.
		string text = Run("1", "wait=5.1", "exit", "wait=1");

		Assert.False(AdMobManager.bannerShown);
		// The banner shown at 5 s is hidden just before Intro loads, and nothing prints after
		// that.
		Assert.EndsWith("banner hidden" + Environment.NewLine + "scene Intro" + Environment.NewLine, text);
	}

	[Fact]
	public void PathPreviewFollowsBothPlanets()
	{
		// Level 30 turns its bodies; only the first planet is damped.
		Run("30", "simulateCinematics=true", "wait=0.1");
		Planet(0).inertia = 0.99f;
		Frames(1);

		foreach (var (line, planet) in new[] { (Program.manager.lineRenderer1, Planet(0)), (Program.manager.lineRenderer2, Planet(1)) })
		{
			// Each line holds 1000 predicted points, starting at its planet.
			Assert.Equal(1000, line.positionCount);
			Assert.Equal(planet.transform.position, line.GetPosition(0));
			// The first predicted step is the planet's speed over twice the frame's step.
			Vector3 step = line.GetPosition(1) - line.GetPosition(0);
			Assert.Equal(planet.v0x * 0.04f, step.x, 2);
			Assert.Equal(planet.v0y * 0.04f, step.y, 2);
		}

		// 0.8 s on, the second planet is where its line said, the bodies having turned meanwhile.
		Vector3 predicted = Program.manager.lineRenderer2.GetPosition(20);
		Frames(40);
		Assert.InRange((Planet(1).transform.position - predicted).magnitude, 0, 0.005f);
	}

	[Fact]
	public void AutoSolverScansAndLogsTheSolution()
	{
		// A try on the planet's start is lost; the scan goes on after the reload.
		Common.SolveVector = new Vector2(-0.5f, 2);
		string text = Run("1", "autoSolve=true", "wait=0.5");
		// The lost try reloads Game before the next try, 0.5 further right.
		Assert.Matches("log Try \\(0.00, 2.00\\)(.|\\n)*scene Game(.|\\n)*log Try \\(0.50, 2.00\\)", text);

		// Restored to its default, since the static value outlives the test.
		Common.SolveVector = new Vector2(-Common.x, Common.y);
		text = Run("1", "autoSolve=true", "wait=11.5");
		// The first try lands 0.5 right of SolveVector, as (0, 2) followed (-0.5, 2) above, and it
		// wins within the countdown.
		Assert.Equal(1, Count(text, "log Solved!!! (-14.50, 10.00)"));
		// The solution is written to a text file named for the level.
		Assert.Equal("(-14.50, 10.00)", File.ReadAllText("Solution 1.txt").Trim());
		// The scan starts again on the next level.
		Assert.Equal(2, Count(text, "log Try (-14.50, 10.00)"));
	}

	[Fact]
	public void DebugModeHasNoCountdownAndNoLoss()
	{
		// Dropping on the planet's start would lose, and 11 s would end the countdown. In debug
		// mode neither happens and Game loads once.
		string text = Run("1", "debugLevel=true", "0,2", "wait=11");

		Assert.Equal(0, Count(text, "sound Explosion: explosion"));
		Assert.Equal(0, Count(text, "text Timer: 9"));
		Assert.Equal(1, Count(text, "scene Game"));
	}

	[Fact]
	public void BannerIsShownFiveSecondsIn()
	{
		// Hidden first, because the banner flag is static and earlier tests may leave it shown.
		AdMobManager.HideBanner();
		Run("1", "wait=4.9");
		Assert.False(AdMobManager.bannerShown);
		// 4.9 s plus ten frames is 5.1 s, past the five-second mark.
		Frames(10);
		Assert.True(AdMobManager.bannerShown);
	}

	[Fact]
	public void ScreenshotIsTakenThreeSecondsIn()
	{
		// Removes a file that an earlier run left.
		File.Delete("Start 1.png");
		Run("1", "wait=2.9");
		Assert.False(File.Exists("Start 1.png"));

		// The ten frames pass the three-second mark, and the screenshot prints one file line.
		Assert.Equal(1, Count(Frames(10), "file Start 1.png"));
		// Bytes 1 to 3 of every PNG file's signature spell PNG.
		Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes("Start 1.png"), 1, 3));
	}
}
