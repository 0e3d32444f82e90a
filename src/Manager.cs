/*
 * Builds and runs one level of a gravity puzzle: Start reads Common.LevelStarted, places fixed
 * attractors, repulsors and moving planets under this object, and spawns the pieces the player
 * still has to place. Each frame, Update pulls every active moving mass toward every active fixed
 * mass, checks for hits and for leaving the play area, and advances the countdown. Placing the
 * last piece starts the countdown, and surviving it wins and reloads the scene, which then builds
 * the next level. Any loss shakes the camera and reloads the same level. Static Common fields
 * carry the level number, time step, bounds and auto-solve scan across these reloads.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;

public class Manager : MonoBehaviour
{
	/// <summary>
	/// Set by Win or by a loss; once true, forces stop, collisions are no longer checked and the
	/// timer can no longer win.
	/// </summary>
	public bool levelDone = false;

	/// <summary>
	/// Set by the level cases and copied into each fixed mass's isRotating.
	/// </summary>
	public bool rotatingLevel = false;
	public GameObject camera;

	public GameObject levelCleared;

	public GameObject ToAdd;
	public GameObject attractorPrefab;
	public GameObject repulsorPrefab;

	public GameObject planetPrefab;

	public Text textLevel;

	public Text textPosition;

	public TextMesh textAttractor;
	public TextMesh textReplusor;

	/// <summary>
	/// How many attractors and repulsors are left to place; the last LoadPlanetAndAttractor call of
	/// a level decides them, and the Get events count them down.
	/// </summary>
	public int numberOfAttractor = 0;
	public int numberOfRepulsor = 0;
	public GameObject Timer;

	/// <summary>
	/// When true, the countdown, collision and bounds checks and collision losses are all skipped.
	/// </summary>
	public bool debugLevel = false;
	public int debugValue = 10000;

	/// <summary>
	/// Countdown clock, advanced by a fixed FixedDeltaTime per frame rather than by real time, so
	/// 10 timer seconds at 0.02 take 500 frames.
	/// </summary>
	private float timerTime = 0;
	public int TimerStartValue = 10;
	private bool timerStarted = false;

	public AudioSource audioBoom;

	public AudioSource audioTimer;

	public bool autoSolve = false;
	public int autoSolveDelay = 0;

	public bool stepSolve = false;

	public LineRenderer lineRenderer1;
	public LineRenderer lineRenderer2;

	public bool simulateCinematics = false;

	/// <summary>
	/// Gravity constant in the force formula of UpdateForces and SimulateCinematics.
	/// </summary>
	public float G = 0.1f;

	/// <summary>
	/// Start copies Common's value in, and Update writes it back each frame, so changes made in the
	/// inspector during play take effect.
	/// </summary>
	public float FixedDeltaTime = 0.02f;

	/// <summary>
	/// Taken from the last LoadAttractors or LoadRepulsors call, then given to spawned pieces and
	/// used to rotate attractors in the path prediction.
	/// </summary>
	float rotationSpeed = 0f;
	/// <summary>
	/// Last piece spawned for the player; a repulsor when the level grants any, else an attractor.
	/// Solve moves this piece.
	/// </summary>
	GameObject autoSolveObject;

	/// <summary>
	/// These shake settings are passed unchanged to Common.Shake2D while the loss animation plays.
	/// </summary>
	[Range(0f, 100f)]
	public float amplitude = 1f;

	[Range(0.00001f, 0.99999f)]
	public float frequency = 0.98f;

	[Range(1, 4)]
	public int octaves = 2;

	[Range(0.00001f, 5f)]
	public float persistance = 0.2f;

	[Range(0.00001f, 100f)]
	public float lacunarity = 20f;

	[Range(0.00001f, 0.99999f)]
	public float burstFrequency = .5f;

	[Range(0, 5)]
	public int burstContrast = 2;

	private void ShowBanner()
	{
		AdMobManager.ShowBanner();
	}

	void Start()
	{
		FixedDeltaTime = Common.FixedDeltaTime;

		// The banner appears five seconds in; Lose, Win and Exit hide it again.
		Invoke("ShowBanner", 5);

		// Solve runs once per scene load; a loss reloads the scene, and the scan goes on from
		// Common.SolveVector.
		if (autoSolve && !stepSolve)
			Invoke("Solve", autoSolveDelay);

		Timer.GetComponentInChildren<Text>().text = TimerStartValue.ToString();

		textLevel.text = "LEVEL " + Common.LevelStarted;

		// A level number with no case builds nothing, leaves both counts at their inspector values
		// and never starts a planet.
		switch (Common.LevelStarted)
		{
			case 1:
				LoadAttractors(1,
					new Vector3(0, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 1, 0);
				break;
			case 2:
				LoadAttractors(1,
					new Vector3(0, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 2, 0);
				break;
			case 3:
				LoadAttractors(1,
					new Vector3(0, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 3, 0);
				break;
			case 4:
				LoadAttractors(1,
					new Vector3(0, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 4, 0);
				break;
			case 5:
				LoadAttractors(1,
					new Vector3(0, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 0, 2);
				break;
			case 6:
				LoadAttractors(1,
					new Vector3(0f, 0f, 0f));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 0, 4);
				break;
			case 7:
				LoadRepulsors(1,
					new Vector3(0f, 0f, 0f));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 0.5f, -0.5f, 2, 0);
				break;
			case 8:
				LoadAttractors(1,
					new Vector3(0, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 1, 1);
				break;
			case 9:
				LoadAttractors(1,
					new Vector3(0, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 2, 1);
				break;
			case 10:
				LoadAttractors(1,
					new Vector3(0, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 2, 2);
				break;
			case 11:
				LoadAttractors(1,
					new Vector3(2, 0, 0),
					new Vector3(-2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), 2, 0, 1, 1);
				break;
			case 12:
				LoadAttractors(1,
					new Vector3(2, 0, 0),
					new Vector3(-2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), 2, 0, 2, 2);
				break;
			case 13:
				LoadAttractors(1,
					new Vector3(3, 0, 0),
					new Vector3(-3, 0, 0));

				LoadRepulsors(1,
					new Vector3(0, -5, 0),
					new Vector3(0, 5, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 0, -2, 0, 1);
				break;
			case 14:
				LoadAttractors(1,
					new Vector3(3, 0, 0),
					new Vector3(-3, 0, 0));

				LoadRepulsors(1,
					new Vector3(0, -5, 0),
					new Vector3(0, 5, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 0, -2, 1, 0);
				break;
			case 15:
				LoadAttractors(1,
					new Vector3(3, 0, 0),
					new Vector3(-3, 0, 0));

				LoadRepulsors(1,
					new Vector3(0, -5, 0),
					new Vector3(0, 5, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 0, -2, 1, 1);
				break;
			case 16:
				LoadAttractors(1,
					new Vector3(3, 3, 0),
					new Vector3(-3, 3, 0),
					new Vector3(3, -3, 0),
					new Vector3(-3, -3, 0));

				LoadPlanetAndAttractor(new Vector3(1, 0, 0), -2, 0, 1, 0);
				break;
			case 17:
				LoadAttractors(1,
					new Vector3(3, 3, 0),
					new Vector3(-3, 3, 0),
					new Vector3(3, -3, 0),
					new Vector3(-3, -3, 0));

				LoadPlanetAndAttractor(new Vector3(1, 0, 0), -2, 0, 0, 1);
				break;
			case 18:
				LoadAttractors(1,
					new Vector3(3, 3, 0),
					new Vector3(-3, 3, 0),
					new Vector3(3, -3, 0),
					new Vector3(-3, -3, 0));

				LoadPlanetAndAttractor(new Vector3(1, 0, 0), -2, 0, 1, 1);
				break;
			case 19:
				LoadRepulsors(1,
					new Vector3(5, 0, 0),
					new Vector3(0, 5, 0),
					new Vector3(-5, 0, 0),
					new Vector3(0, -5, 0),
					new Vector3(3.5f, 3.5f, 0),
					new Vector3(-3.5f, 3.5f, 0),
					new Vector3(3.5f, -3.5f, 0),
					new Vector3(-3.5f, -3.5f, 0));

				LoadAttractors(1,
					new Vector3(0f, 0, 0f));

				LoadPlanetAndAttractor(new Vector3(0, 1, 0), 1.7f, 0, 0, 1);
				break;
			case 20:
				LoadRepulsors(1,
					new Vector3(5, 0, 0),
					new Vector3(0, 5, 0),
					new Vector3(-5, 0, 0),
					new Vector3(0, -5, 0),
					new Vector3(3.5f, 3.5f, 0),
					new Vector3(-3.5f, 3.5f, 0),
					new Vector3(3.5f, -3.5f, 0),
					new Vector3(-3.5f, -3.5f, 0));

				LoadAttractors(1,
					new Vector3(0f, 0, 0f));

				LoadPlanetAndAttractor(new Vector3(0, 1, 0), 1.7f, 0, 1, 0);
				break;
			case 21:
				LoadRepulsors(1,
					new Vector3(5, 0, 0),
					new Vector3(0, 5, 0),
					new Vector3(-5, 0, 0),
					new Vector3(0, -5, 0),
					new Vector3(3.5f, 3.5f, 0),
					new Vector3(-3.5f, 3.5f, 0),
					new Vector3(3.5f, -3.5f, 0),
					new Vector3(-3.5f, -3.5f, 0));

				LoadAttractors(1,
					new Vector3(0f, 0, 0f));

				LoadPlanetAndAttractor(new Vector3(0, 1, 0), 1.7f, 0, 1, 1);
				break;
			case 22:
				LoadAttractors(5,
					new Vector3(2, 0, 0),
					new Vector3(-2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), 2, 0, 1, 1);

				rotatingLevel = true;
				break;
			case 23:
				LoadAttractors(5,
					new Vector3(2, 0, 0),
					new Vector3(-2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), 2, 0, 3, 2);

				rotatingLevel = true;
				break;
			case 24:
				LoadAttractors(15,
					new Vector3(-1f, -0.577f, 0),
					new Vector3(1f, -0.577f, 0),
					new Vector3(0, 1.155f, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), 3, 0, 2, 1);

				rotatingLevel = true;
				break;
			case 25:
				LoadAttractors(15,
					new Vector3(-1f, -0.577f, 0),
					new Vector3(1f, -0.577f, 0),
					new Vector3(0, 1.155f, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), 3, 0, 3, 2);

				rotatingLevel = true;
				break;
			case 26:
				LoadAttractors(1,
					new Vector3(5, 0, 0),
					new Vector3(-5, 0, 0));

				LoadRepulsors(1,
					new Vector3(0, -5, 0),
					new Vector3(0, 5, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 0, -2, 1, 0);

				rotatingLevel = true;
				break;
			case 27:
				LoadAttractors(1,
					new Vector3(5, 0, 0),
					new Vector3(-5, 0, 0));

				LoadRepulsors(1,
					new Vector3(0, -5, 0),
					new Vector3(0, 5, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 0, -2, 2, 0);

				rotatingLevel = true;
				break;
			case 28:
				LoadAttractors(1,
					new Vector3(5, 0, 0),
					new Vector3(-5, 0, 0));

				LoadRepulsors(1,
					new Vector3(0, -5, 0),
					new Vector3(0, 5, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 0, -2, 3, 0);

				rotatingLevel = true;
				break;
			case 29:
				LoadAttractors(1,
					new Vector3(5, 0, 0),
					new Vector3(-5, 0, 0));

				LoadRepulsors(1,
					new Vector3(0, -5, 0),
					new Vector3(0, 5, 0));

				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 0, -2, 2, 1);

				rotatingLevel = true;
				break;
			case 30:
				LoadAttractors(5,
					new Vector3(2, 0, 0),
					new Vector3(-2, 0, 0));

				// Here and in the following cases, the second call sets the final piece counts, so
				// the first planet's zero counts are overwritten.
				LoadPlanetAndAttractor(new Vector3(0, -2, 0), -2, 0, 0, 0);
				LoadPlanetAndAttractor(new Vector3(0, 3, 0), 2, 0, 1, 1);

				rotatingLevel = true;
				break;
			case 31:
				LoadAttractors(5,
					new Vector3(2, 0, 0),
					new Vector3(-2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), -2, 0, 0, 0);
				LoadPlanetAndAttractor(new Vector3(0, 2, 0), 2, 0, 1, 1);

				rotatingLevel = true;
				break;
			case 32:
				LoadAttractors(5,
					new Vector3(2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), -2, 0, 0, 0);
				LoadPlanetAndAttractor(new Vector3(-3, 0, 0), 0, 2, 2, 0);

				rotatingLevel = true;
				break;
			case 33:
				LoadAttractors(5,
					new Vector3(2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), -2, 0, 0, 0);
				LoadPlanetAndAttractor(new Vector3(-3, 0, 0), 0, 2, 2, 1);

				rotatingLevel = true;
				break;
			case 34:
				LoadAttractors(5,
					new Vector3(2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), -2, 0, 0, 0);
				LoadPlanetAndAttractor(new Vector3(-3, 0, 0), 0, 2, 2, 2);

				rotatingLevel = true;
				break;
			case 35:
				LoadAttractors(5,
					new Vector3(2, 0, 0));

				LoadPlanetAndAttractor(new Vector3(0, 3, 0), -2, 0, 0, 0);
				LoadPlanetAndAttractor(new Vector3(-3, 0, 0), 0, 2, 3, 2);

				rotatingLevel = true;
				break;
		}

		// Activates the fixed masses placed so far, before the player's pieces are spawned, and
		// marks them as released so they count as already placed.
		foreach (Mass mass in gameObject.GetComponentsInChildren<Mass>().Where(g => g.isFixed))
		{
			mass.isActive = true;
			mass.gameObject.GetComponentInChildren<DragManager>().released = true;
		}


		// A level that grants no attractors hides that counter at once.
		textAttractor.text = numberOfAttractor.ToString();
		if (numberOfAttractor == 0)
			textAttractor.gameObject.SetActive(false);

		for (int i = 0; i < numberOfAttractor; i++)
		{
			// Spawned pieces start inactive, so they exert no force and take no part in collisions
			// until placed.
			var toAdd = Instantiate(attractorPrefab, ToAdd.transform);
			toAdd.GetComponentInChildren<Mass>().isActive = false;
			toAdd.GetComponentInChildren<Mass>().rotationSpeed = rotationSpeed;
			autoSolveObject = toAdd;
		}

		textReplusor.text = numberOfRepulsor.ToString();
		if (numberOfRepulsor == 0)
			textReplusor.gameObject.SetActive(false);

		for (int i = 0; i < numberOfRepulsor; i++)
		{
			var toAdd = Instantiate(repulsorPrefab, ToAdd.transform);
			toAdd.GetComponentInChildren<Mass>().isActive = false;
			toAdd.GetComponentInChildren<Mass>().rotationSpeed = rotationSpeed;
			autoSolveObject = toAdd;
		}

		// Runs after the spawn loops, so it also reaches spawned pieces if ToAdd sits under this
		// object; those pieces then report their release and pickup here.
		foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => g.isFixed))
		{
			mass.OnAttractorReleased += Manager_OnAttractorReleased;
			mass.OnRepulsorReleased += Manager_OnRepulsorReleased;
			mass.OnAttractorGet += Item_OnAttractorGet;
			mass.OnRepulsorGet += Item_OnRepulsorGet;
			mass.OnDragging += Item_OnDragging;

			mass.isRotating = rotatingLevel;
		}

		foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => g.isActive && !g.isFixed))
		{
			mass.GetComponentInChildren<TrailRenderer>().enabled = PlayerPrefsManager.GetTrail();
		}

		// Saves a screenshot of the starting layout three seconds in.
		Invoke("Snapshot", 3);
	}

	/// <summary>
	/// Spawns one moving planet with start velocity (v0x, v0y) and overwrites the level's piece
	/// counts with the given numbers.
	/// </summary>
	private void LoadPlanetAndAttractor(Vector3 position, float v0x, float v0y, int numberOfAttractor, int numberOfRepulsor)
	{
		GameObject planet = Instantiate(planetPrefab, position, Quaternion.identity, gameObject.transform);
		Mass mass = planet.GetComponentInChildren<Mass>();
		mass.v0x = v0x;
		mass.v0y = v0y;
		this.numberOfAttractor = numberOfAttractor;
		this.numberOfRepulsor = numberOfRepulsor;
	}

	/// <summary>
	/// Places fixed attractors at the given points and records their rotation speed for later use.
	/// </summary>
	private void LoadAttractors(int rotationSpeed, params Vector3[] attractors)
	{
		this.rotationSpeed = rotationSpeed;

		foreach (Vector3 vec in attractors)
		{
			var attractor = Instantiate(attractorPrefab, vec, Quaternion.identity, gameObject.transform);
			attractor.GetComponentInChildren<Mass>().rotationSpeed = rotationSpeed;
		}
	}

	private void LoadRepulsors(int rotationSpeed, params Vector3[] repulsors)
	{
		this.rotationSpeed = rotationSpeed;

		foreach (Vector3 vec in repulsors)
		{
			var repulsor = Instantiate(repulsorPrefab, vec, Quaternion.identity, gameObject.transform);
			repulsor.GetComponentInChildren<Mass>().rotationSpeed = rotationSpeed;
		}
	}

	/// <summary>
	/// Shows the dragged piece's coordinates rounded to one decimal place, e.g. 1.26 and -0.04 show
	/// as "1.3 : 0".
	/// </summary>
	private void Item_OnDragging(float x, float y)
	{
		textPosition.text = Math.Round(x, 1) + " : " + Math.Round(y, 1);
	}

	/// <summary>
	/// Called when a repulsor piece is picked up from the stock; lowers the remaining count and
	/// refreshes its label.
	/// </summary>
	private void Item_OnRepulsorGet(object sender, EventArgs e)
	{
		numberOfRepulsor--;
		UpdateNumberOfRepulsor();
	}

	private void Item_OnAttractorGet(object sender, EventArgs e)
	{
		numberOfAttractor--;
		UpdateNumberOfAttractor();
	}

	/// <summary>
	/// Hides the label when the count reaches zero; nothing shows it again within this scene.
	/// </summary>
	private void UpdateNumberOfRepulsor()
	{
		textReplusor.text = numberOfRepulsor.ToString();
		if (numberOfRepulsor == 0)
			textReplusor.gameObject.SetActive(false);
	}

	private void UpdateNumberOfAttractor()
	{
		textAttractor.text = numberOfAttractor.ToString();
		if (numberOfAttractor == 0)
			textAttractor.gameObject.SetActive(false);
	}

	/// <summary>
	/// Starts the countdown from zero once no pieces are left; each later release at zero resets it
	/// to zero.
	/// </summary>
	void CheckTimer()
	{
		if (debugLevel)
			return;

		if (numberOfAttractor == 0 && numberOfRepulsor == 0)
		{
			timerTime = 0;
			timerStarted = true;
		}
	}

	/// <summary>
	/// A released piece is first pushed clear of the other fixed masses, then the countdown may
	/// start.
	/// </summary>
	void Manager_OnRepulsorReleased(Mass sender)
	{
		CheckPosition(sender);

		CheckTimer();
	}

	void Manager_OnAttractorReleased(Mass sender)
	{
		CheckPosition(sender);

		CheckTimer();
	}

	/// <summary>
	/// Moves a released piece away from every other active fixed mass until their planar distance
	/// is at least 1.2. Each pass adds the current offset again, so the distance doubles: from 0.3
	/// it goes to 0.6, then 1.2, and stops. The distance is read back from the transform, so the
	/// loop needs UpdateStartPosition to move the piece. A piece dropped exactly on another gets a
	/// (0.1, 0.1) offset so the doubling can begin.
	/// </summary>
	private void CheckPosition(Mass sender)
	{
		foreach (Mass attractors in GetComponentsInChildren<Mass>().Where(g => g.isFixed &&   g.isActive && g != sender))
		{
			float distance = ((Vector2)sender.transform.position - (Vector2)attractors.transform.position).magnitude;
			while (distance < 1.2f)
			{
				Vector3 diff = sender.transform.position - attractors.transform.position;
				if (diff == Vector3.zero)
					diff = new Vector3(.1f, .1f, 0);

				sender.UpdateStartPosition(sender.transform.position + diff);
				distance = ((Vector2)sender.transform.position - (Vector2)attractors.transform.position).magnitude;
			}
		}
	}

	/// <summary>
	/// Ignores hits in debug mode and hits on masses that are not yet active.
	/// </summary>
	void Manager_OnCollisionLose(Mass sender, Collider2D coll)
	{
		if (debugLevel)
			return;

		if (!sender.isActive)
			return;

		Lose();
	}

	/// <summary>
	/// Only raises the flag; Update then plays the shake and schedules a single restart.
	/// </summary>
	void Lose()
	{
		AdMobManager.HideBanner();

		hasLost = true;
	}

	/// <summary>
	/// The levelDone guard makes repeated calls do nothing after the first.
	/// </summary>
	void Win()
	{
		if (levelDone)
			return;

		levelDone = true;

		// In auto-solve mode, the winning drop point is written to a text file and the scan
		// restarts from the corner (-Common.x, Common.y).
		if (autoSolve)
		{
			Debug.Log("Solved!!! " + Common.SolveVector.ToString());

			StreamWriter wr = File.CreateText("Solution " + Common.LevelStarted.ToString() + ".txt");
			wr.WriteLine(Common.SolveVector.ToString());
			wr.Close();

			Common.SolveVector = new Vector2(-Common.x, Common.y);
		}

		AdMobManager.HideBanner();


		// The level number is raised and saved before the reload, so the reloaded scene builds the
		// next level.
		Common.LevelStarted++;
		PlayerPrefsManager.SetLevel(Common.LevelStarted);

		levelCleared.gameObject.SetActive(true);
		levelCleared.GetComponentInChildren<Animator>().Play("WinText");

		Invoke("Restart", 1);
	}

	void Snapshot()
	{
		Application.CaptureScreenshot("Start " + Common.LevelStarted + ".png");
	}

	/// <summary>
	/// Acts only when the whole-second part of timerTime changes. With TimerStartValue 10, stepping
	/// from 2.99 to 3.01 plays the tick and shows 7. When the count reaches 10 the display shows 0
	/// and Win runs, unless the level already ended, e.g. after a loss.
	/// </summary>
	void UpdateTimer(float timePassed)
	{
		double timeFloorBefore = Math.Truncate(timerTime);

		timerTime += timePassed;

		double timeFloor = Math.Truncate(timerTime);

		if (timeFloor != timeFloorBefore && timeFloor < TimerStartValue + 1)
		{
			// Scales the tick animation by the simulated step: a step of 0.02 plays it at normal
			// speed, 0.04 at double speed.
			Timer.GetComponentInChildren<Animator>().speed = Common.DeltaTime / 0.02f;
			Timer.GetComponentInChildren<Animator>().Play("Timer");
			audioTimer.Play();

			Timer.GetComponentInChildren<Text>().text = (TimerStartValue - timeFloor).ToString();
		}

		if (timeFloor >= TimerStartValue && !levelDone)
		{
			Win();
		}
	}

	/// <summary>
	/// Flips the trail of every active moving mass and stores each new state; with several planets,
	/// the stored setting ends as the state of the last one visited.
	/// </summary>
	public void ToggleTrail()
	{
		foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => g.isActive && !g.isFixed))
		{
			bool trailActive = mass.GetComponentInChildren<TrailRenderer>().enabled;
			mass.GetComponentInChildren<TrailRenderer>().enabled = !trailActive;
			PlayerPrefsManager.SetTrail(!trailActive);
		}

	}

	/// <summary>
	/// Reloads the current scene; Start then runs again and builds the level from
	/// Common.LevelStarted.
	/// </summary>
	public void Restart()
	{
		Application.LoadLevel(Application.loadedLevel);
	}

	public void Exit()
	{
		AdMobManager.HideBanner();

		Application.LoadLevel("Intro");
	}

	/// <summary>
	/// The order matters: the shared step is set before the timer and forces use it, and collisions
	/// are tested after forces have been applied.
	/// </summary>
	void Update()
	{
		Common.FixedDeltaTime = FixedDeltaTime;
		Common.DeltaTime = FixedDeltaTime;

		if (timerStarted)
			UpdateTimer(Common.DeltaTime);

		UpdateForces();

		if (!levelDone)
		{
			CheckCollisionAndLimits();
		}

		// The shake runs every frame until the reload, while restartRequested makes sure the
		// reload and the sound are scheduled only once.
		if (hasLost)
		{
			levelDone = true;

			camera.transform.position = Common.Shake2D(amplitude, frequency, octaves, persistance, lacunarity, burstFrequency, burstContrast, Time.time, -10f);
			if (!restartRequested)
			{
				Invoke("Restart", 0.3f);
				audioBoom.PlayOneShot(audioBoom.clip, 2f);
				restartRequested = true;
			}
		}
	}

	/// <summary>
	/// A loss happens when any active moving mass comes within 0.5 (3D distance) of an active fixed
	/// mass, or leaves the rectangle from -Common.x to Common.x and -Common.y to Common.y. The
	/// method stops at the first loss found.
	/// </summary>
	private void CheckCollisionAndLimits()
	{
		if (debugLevel)
			return;

		foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => !g.isFixed && g.isActive))
		{
			foreach (Mass attractors in GetComponentsInChildren<Mass>().Where(g => g.isFixed && g.isActive))
			{
				float distance = (mass.transform.position - attractors.transform.position).magnitude;

				if (distance < 0.5f)
				{
					Lose();
					return;
				}
			}
		}

		float width = Common.x;
		float height = Common.y;

		foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => g.isActive && !g.isFixed))
		{
			Vector3 pos = mass.transform.position;
			if (pos.x > width || pos.y > height || pos.x < -width || pos.y < -height)
			{
				Lose();
				return;
			}
		}
	}
	/// <summary>
	/// Makes Update schedule only one restart after a loss.
	/// </summary>
	private bool restartRequested = false;
	/// <summary>
	/// Set by Lose and read in Update, so a loss from an event or from a check is handled in the
	/// same place.
	/// </summary>
	private bool hasLost = false;
	/// <summary>
	/// Once the level is over, the moving masses are only flagged done and get no more forces.
	/// </summary>
	private void UpdateForces()
	{
		if(levelDone)
		{
			foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => !g.isFixed && g.isActive))
			{
				mass.levelDone = true;
			}
			return;
		}

		// Planets are pulled only by fixed active masses, never by each other; pieces still in the
		// stock are inactive and exert nothing.
		foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => !g.isFixed && g.isActive))
		{
			Vector2 pos1 = mass.transform.position;
			float factor1 = mass.attractiveForceFactor;

			Vector2 forceTotal = Vector2.zero;

			foreach (Mass attractors in GetComponentsInChildren<Mass>().Where(g => g.isFixed && g.isActive))
			{
				Vector2 pos2 = attractors.gameObject.transform.position;
				float factor2 = attractors.attractiveForce;

				// Find the direction vector between the masses
				Vector2 dir = pos2 - pos1;

				// Calculate length of vector (i.e. the distance between mass and attractor)
				float distance = dir.magnitude;

				// dir is not normalised, so the force's size is G·f1·f2/distance. With G 0.1, both
				// factors 1 and distance 2, F is 0.025 and the force is 0.05 long. A negative
				// attractiveForce makes F negative and points the force away from the fixed mass.
				float F = G * (factor2 * factor1) / Mathf.Pow(distance, 2);

				Vector2 force = dir * F;
				Debug.DrawLine(pos1, force + pos1, Color.red);

				forceTotal += force;
			}

			// The summed force is handed to the mass, which moves itself.
			mass.UpdateForces(forceTotal.x, forceTotal.y);
		}

		if (simulateCinematics)
			SimulateCinematics();
	}

	/// <summary>
	/// One auto-solve try: the piece is picked up, moved 0.5 along the row, and dropped. Past the
	/// right edge it wraps to -Common.x and drops one row by 0.5. With Common.x 5, (4.75, 3)
	/// becomes (-5, 2.5).
	/// </summary>
	void Solve()
	{
		float stepToSolve = 0.5f;

		autoSolveObject.GetComponentInChildren<Mass>().AutoSolveDrag();

		float x = Common.SolveVector.x;
		float y = Common.SolveVector.y;

		x += stepToSolve;
		if (x > Common.x)
		{
			x = -Common.x;
			y -= stepToSolve;
		}

		Common.SolveVector = new Vector2(x, y);

		Debug.Log("Try " + Common.SolveVector.ToString());

		autoSolveObject.transform.position = Common.SolveVector;

		autoSolveObject.GetComponentInChildren<Mass>().AutoSolveDrop();
	}

	/// <summary>
	/// Draws the predicted paths of the first two non-fixed masses over 1000 steps of twice
	/// DeltaTime, using the force rule of UpdateForces. It needs at least one non-fixed mass, since
	/// ElementAt(0) throws on an empty sequence.
	/// </summary>
	private void SimulateCinematics()
	{
		Mass planet1 = null;
		Mass planet2 = null;

		planet1 = GetComponentsInChildren<Mass>().Where(m => !m.isFixed).ElementAt(0);

		if (GetComponentsInChildren<Mass>().Where(m => !m.isFixed).Count() > 1)
			planet2 = GetComponentsInChildren<Mass>().Where(m => !m.isFixed).ElementAt(1);

		float a1x = planet1.a1x;
		float a1y = planet1.a1y;

		float v0x = planet1.v0x;
		float v0y = planet1.v0y;

		float v1x = planet1.v1x;
		float v1y = planet1.v1y;

		float dsx = planet1.dsx;
		float dsy = planet1.dsy;

		int limit = 1000;

		Vector3[] path1 = new Vector3[limit];
		path1[0] = planet1.transform.position;

		float predictionStep = Common.DeltaTime * 2;

		for (int i = 1; i < limit; i++)
		{
			#region Calculates the prediction
			#region Masses
			// Each moving mass overwrites a1x and a1y from the same predicted point, so the last
			// one visited sets the acceleration, differing only in its attractiveForceFactor.
			foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => !g.isFixed && g.isActive))
			{
				Vector2 pos1 = path1[i - 1];
				float factor1 = mass.attractiveForceFactor;

				Vector2 forceTotal = Vector2.zero;

				#region Attractors
				// Also counts the piece being dragged, so the preview reacts while the player
				// places it.
				foreach (Mass attractors in GetComponentsInChildren<Mass>().Where(g => g.isFixed && (g.isActive || g.GetComponentInChildren<DragManager>().isDragging)))
				{
					Vector2 pos2 = attractors.gameObject.transform.position;
					// Rotating attractors are moved ahead around the origin by rotationSpeed ×
					// step × i, so they match where they will be at step i.
					if (attractors.isRotating)
						pos2 = Common.RotateAround(pos2, Vector3.zero, Vector3.forward, rotationSpeed * predictionStep * i);
					float factor2 = attractors.attractiveForce;

					// Find the direction vector between the masses
					Vector2 dir = pos2 - pos1;

					// Calculate length of vector (i.e. the distance between mass and attractor)
					float distance = dir.magnitude;

					float F = G * (factor2 * factor1) / Mathf.Pow(distance, 2);

					Vector2 force = dir * F;
					Debug.DrawLine(pos1, force + pos1, Color.red);

					forceTotal += force;
				}
				#endregion

				a1x = forceTotal.x;
				a1y = forceTotal.y;
			}
			#endregion
			v1x = v0x + a1x * predictionStep;
			v1y = v0y + a1y * predictionStep;

			// Displacement over the step is v·t + ½·a·t², using the velocity from before this
			// step.
			dsx = v0x * predictionStep + 0.5f * a1x * predictionStep * predictionStep;
			dsy = v0y * predictionStep + 0.5f * a1y * predictionStep * predictionStep;
			#endregion

			path1[i] = path1[i - 1] + new Vector3(dsx, dsy, 0);

			// After each step the velocity is multiplied by the planet's inertia factor.
			v0x = v1x * planet1.inertia;
			v0y = v1y * planet1.inertia;
		}

		lineRenderer1.SetPositions(path1);


		#region Second planet
		// Repeats the same prediction for a second planet, if the level has one, and draws it with
		// the second line.
		if (planet2 != null)
		{
			a1x = planet2.a1x;
			a1y = planet2.a1y;

			v0x = planet2.v0x;
			v0y = planet2.v0y;

			v1x = planet2.v1x;
			v1y = planet2.v1y;

			dsx = planet2.dsx;
			dsy = planet2.dsy;

			Vector3[] path2 = new Vector3[limit];
			path2[0] = planet2.transform.position;

			for (int i = 1; i < limit; i++)
			{
				#region Calculates the prediction
				#region Masses
				foreach (Mass mass in GetComponentsInChildren<Mass>().Where(g => !g.isFixed && g.isActive))
				{
					Vector2 pos1 = path2[i - 1];
					float factor1 = mass.attractiveForceFactor;

					Vector2 forceTotal = Vector2.zero;

					#region Attractors
					foreach (Mass attractors in GetComponentsInChildren<Mass>().Where(g => g.isFixed && (g.isActive || g.GetComponentInChildren<DragManager>().isDragging)))
					{
						Vector2 pos2 = attractors.gameObject.transform.position;
						if (attractors.isRotating)
							pos2 = Common.RotateAround(pos2, Vector3.zero, Vector3.forward, rotationSpeed * predictionStep * i);
						float factor2 = attractors.attractiveForce;

						// Find the direction vector between the masses
						Vector2 dir = pos2 - pos1;

						// Calculate length of vector (i.e. the distance between mass and attractor)
						float distance = dir.magnitude;

						float F = G * (factor2 * factor1) / Mathf.Pow(distance, 2);

						Vector2 force = dir * F;
						Debug.DrawLine(pos1, force + pos1, Color.red);

						forceTotal += force;
					}
					#endregion

					a1x = forceTotal.x;
					a1y = forceTotal.y;
				}
				#endregion
				v1x = v0x + a1x * predictionStep;
				v1y = v0y + a1y * predictionStep;

				dsx = v0x * predictionStep + 0.5f * a1x * predictionStep * predictionStep;
				dsy = v0y * predictionStep + 0.5f * a1y * predictionStep * predictionStep;
				#endregion

				path2[i] = path2[i - 1] + new Vector3(dsx, dsy, 0);

				v0x = v1x * planet2.inertia;
				v0y = v1y * planet2.inertia;
			}
			#endregion

			lineRenderer2.SetPositions(path2);
		}
	}
}
