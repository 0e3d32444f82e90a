// The engine's part, on the stand-in of stubs/: builds the scenes, runs the frames and hands the
// mouse and the buttons to the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Parses every argument into a step before any frame runs, so a bad argument fails with exit code
/// 2 and nothing is built or printed.
/// </summary>
public static class Program
{
	const string Usage = "usage: example LEVEL (1-35) [X,Y | wait=SECONDS | trail | restart | exit | FIELD=VALUE] ...";

	public static Manager manager;
	/// <summary>
	/// Manager fields named on the command line, with their converted values. BuildGame copies them
	/// onto every Manager it builds, so they outlast reloads.
	/// </summary>
	static readonly Dictionary<FieldInfo, object> inspector = new Dictionary<FieldInfo, object>();

	public static int Main(string[] args)
	{
		// Cleared on each call because the dictionary is static and the tests call Main again and
		// again.
		inspector.Clear();
		var steps = new List<Action>();
		if (args.Length == 0 || !int.TryParse(args[0], out int level) || level < 1 || level > 35)
			return Fail();
		foreach (string arg in args.Skip(1))
		{
			Action step = Parse(arg);
			if (step == null)
				return Fail();
			steps.Add(step);
		}

		// Intro is index 0 and builds nothing, and loading it ends the run. Game is index 1.
		Engine.scenes = new (string, Action)[] { ("Intro", () => { }), ("Game", BuildGame) };
		Common.LevelStarted = level;
		// This only records the load. The next Engine.Frame performs it.
		Application.LoadLevel("Game");
		// The first frame loads Game, the second starts it.
		Engine.Frame();
		Engine.Frame();
		// The run ends when Intro loads.
		foreach (Action step in steps.TakeWhile(s => Application.loadedLevel != 0))
			step();
		return 0;
	}

	static int Fail()
	{
		Console.Error.WriteLine(Usage);
		return 2;
	}

	/// <summary>
	/// With the invariant culture, "0.5" parses the same on any machine's locale. Null marks text
	/// that is not a number.
	/// </summary>
	static float? Number(string text) =>
		float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : (float?)null;

	static Action Parse(string arg)
	{
		// X,Y is tested before =, and a point whose parts are not both numbers falls through to
		// the = test.
		string[] point = arg.Split(',');
		string[] pair = arg.Split('=');
		// The lambdas read the static manager when they run, so after a reload they reach the new
		// Manager.
		if (arg == "trail")
			return () => Engine.Frame(manager.ToggleTrail);
		if (arg == "restart")
			return () => Engine.Frame(manager.Restart);
		if (arg == "exit")
			return () => Engine.Frame(manager.Exit);
		if (point.Length == 2 && Number(point[0]) is float x && Number(point[1]) is float y)
			return () => Engine.Frame(() => Place(x, y));
		if (pair.Length != 2)
			return null;
		// This is checked before the field lookup, so no Manager field named wait can be set this
		// way.
		if (pair[0] == "wait")
			return Number(pair[1]) is float seconds ? () => Wait(seconds) : null;

		// GetField finds only public fields, and an unknown name is a usage error.
		var field = typeof(Manager).GetField(pair[0]);
		if (field == null)
			return null;
		try
		{
			// The value takes effect when Game builds, not when this step runs, so it counts from
			// the first frame wherever it sits in the list. A repeated field keeps its last value.
			inspector[field] = Convert.ChangeType(pair[1], field.FieldType, CultureInfo.InvariantCulture);
		}
		catch (SystemException)
		{
			return null;
		}
		return () => { };
	}

	// Presses the mouse on the next palette item still waiting, drags it to (x, y) and lets go.
	static void Place(float x, float y)
	{
		// Takes the first unreleased item in hierarchy order. With none left, the step is an empty
		// frame.
		DragManager item = manager.ToAdd.GetComponentsInChildren<DragManager>().FirstOrDefault(d => !d.released);
		if (item == null)
			return;
		item.gameObject.SendMessage("OnMouseDown");
		// Set before OnMouseDrag reads it. Camera.ScreenToWorldPoint returns its argument here, so
		// X,Y are world coordinates.
		Input.mousePosition = new Vector3(x, y, 0);
		item.gameObject.SendMessage("OnMouseDrag");
		item.gameObject.SendMessage("OnMouseUp");
	}

	static void Wait(float seconds)
	{
		// At 0.02 s a frame, wait=1.1 runs 55 frames. The loop stops early once Intro is loaded.
		for (int i = 0; i < Math.Round(seconds / Time.deltaTime) && Application.loadedLevel != 0; i++)
			Engine.Frame();
		// After Intro loads, the old manager's objects are gone, so nothing is reported.
		if (Application.loadedLevel == 0)
			return;

		// Only active masses print, which leaves out palette items still waiting. Fixed bodies
		// print no trail state.
		foreach (Mass mass in manager.GetComponentsInChildren<Mass>().Where(m => m.isActive))
			Console.WriteLine(mass.gameObject.name + " at " + mass.transform.position
				+ (mass.isFixed ? "" : mass.GetComponentInChildren<TrailRenderer>().enabled ? ", trail on" : ", trail off"));
		foreach (LineRenderer line in new[] { manager.lineRenderer1, manager.lineRenderer2 })
			if (manager.simulateCinematics && line.positionCount > 0)
				Console.WriteLine(line.gameObject.name + " ends at " + line.GetPosition(line.positionCount - 1));
	}

	static GameObject Child(string name, GameObject parent, Vector3 position = default)
	{
		var child = new GameObject(name);
		child.transform.parent = parent.transform;
		child.transform.position = position;
		return child;
	}

	static GameObject Body(string name, GameObject parent, float sign)
	{
		GameObject body = Child(name, parent);
		Mass mass = body.AddComponent<Mass>();
		mass.isFixed = true;
		// The default strength of 40 becomes -40 for a repulsor. Mass tells attractors and
		// repulsors apart by this sign.
		mass.attractiveForce *= sign;
		// Gives the body the mouse handlers that Place drives.
		body.AddComponent<DragManager>();
		return body;
	}

	// The Game scene, as the engine's scene file would hold it.
	public static void BuildGame()
	{
		// Constructing a Camera makes it Camera.main, which DragManager uses to map the pointer.
		var camera = new GameObject("Camera");
		camera.AddComponent<Camera>();
		camera.transform.position = new Vector3(0, 0, -10);

		var game = new GameObject("Manager");
		// The static field through which the steps and the tests reach the scene.
		manager = game.AddComponent<Manager>();
		manager.camera = camera;
		manager.ToAdd = Child("ToAdd", game, new Vector3(-12, -8, 0));
		manager.textLevel = Child("Level", game).AddComponent<Text>();
		manager.textPosition = Child("Position", game).AddComponent<Text>();
		manager.textAttractor = Child("AttractorCount", game).AddComponent<TextMesh>();
		manager.textReplusor = Child("RepulsorCount", game).AddComponent<TextMesh>();
		manager.Timer = Child("Timer", game);
		manager.Timer.AddComponent<Text>();
		manager.Timer.AddComponent<Animator>();
		manager.levelCleared = Child("LevelCleared", game);
		manager.levelCleared.AddComponent<Animator>();
		// Starts hidden, which prints a "hidden LevelCleared" line.
		manager.levelCleared.SetActive(false);
		manager.audioBoom = Child("Explosion", game).AddComponent<AudioSource>();
		manager.audioBoom.clip = new AudioClip { name = "explosion" };
		manager.audioTimer = Child("TimerTick", game).AddComponent<AudioSource>();
		manager.audioTimer.clip = new AudioClip { name = "tick" };
		manager.lineRenderer1 = Child("Path1", game).AddComponent<LineRenderer>();
		manager.lineRenderer2 = Child("Path2", game).AddComponent<LineRenderer>();

		// Prefabs are assets, not part of the scene: they wait under an inactive holder.
		var prefabs = new GameObject("Prefabs");
		// Only the holder is inactive, so the engine skips the behaviours under it. Copies made by
		// Instantiate take the prefab's own active flag, which is true here.
		prefabs.SetActive(false);
		manager.attractorPrefab = Body("Attractor", prefabs, 1);
		manager.repulsorPrefab = Body("Repulsor", prefabs, -1);
		manager.planetPrefab = Child("Planet", prefabs);
		manager.planetPrefab.AddComponent<Mass>();
		manager.planetPrefab.AddComponent<TrailRenderer>();

		// Applied last, so overrides replace the defaults and the references set above. Manager's
		// Start runs a frame later and sees them.
		foreach (var field in inspector)
			field.Key.SetValue(manager, field.Value);
	}
}
