using System;
using UnityEngine;

public class Mass : MonoBehaviour
{
	public bool isFixed = false;
	public bool isActive = true;
	public bool isRotating = false;
	public bool levelDone = false;

	public float rotationSpeed = 0f;

	// Strength of a fixed body, negative for a repulsor. With G 0.1 and a planet factor of 1, the
	// pull keeps a planet with speed 2 on a circle, as the first levels start it.
	public float attractiveForce = 40f;
	public float attractiveForceFactor = 1f;
	public float inertia = 1f;

	public float v0x, v0y, v1x, v1y, a1x, a1y, dsx, dsy;

	public event EventHandler OnAttractorGet;
	public event EventHandler OnRepulsorGet;
	public event Action<Mass> OnAttractorReleased;
	public event Action<Mass> OnRepulsorReleased;
	public event Action<float, float> OnDragging;

	void Update()
	{
		// A placed body on a rotating level turns about the centre by rotationSpeed degrees a
		// second of simulated time.
		if (isFixed && isActive && isRotating)
			transform.position = Common.RotateAround(transform.position, Vector3.zero, Vector3.forward, rotationSpeed * Common.DeltaTime);
	}

	public void UpdateForces(float fx, float fy)
	{
		if (levelDone)
			return;

		// The same constant-acceleration step that the path preview predicts.
		float t = Common.DeltaTime;

		a1x = fx;
		a1y = fy;

		v1x = v0x + a1x * t;
		v1y = v0y + a1y * t;

		dsx = v0x * t + 0.5f * a1x * t * t;
		dsy = v0y * t + 0.5f * a1y * t * t;

		transform.position += new Vector3(dsx, dsy, 0);

		v0x = v1x * inertia;
		v0y = v1y * inertia;
	}

	public void UpdateStartPosition(Vector3 position)
	{
		transform.position = position;
	}

	public void Dragging(float x, float y)
	{
		if (OnDragging != null)
			OnDragging(x, y);
	}

	public void AutoSolveDrag()
	{
		if (attractiveForce >= 0)
		{
			if (OnAttractorGet != null)
				OnAttractorGet(this, EventArgs.Empty);
		}
		else if (OnRepulsorGet != null)
			OnRepulsorGet(this, EventArgs.Empty);

		GetComponentInChildren<DragManager>().isDragging = true;
	}

	public void AutoSolveDrop()
	{
		DragManager dragManager = GetComponentInChildren<DragManager>();
		dragManager.isDragging = false;
		dragManager.released = true;
		isActive = true;

		if (attractiveForce >= 0)
		{
			if (OnAttractorReleased != null)
				OnAttractorReleased(this);
		}
		else if (OnRepulsorReleased != null)
			OnRepulsorReleased(this);
	}
}
