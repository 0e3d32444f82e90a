/*
 * Forwards press, drag and release on a palette body to its Mass: the press starts a drag, drags
 * follow the pointer, and the drop marks the body released for good.
 */
using UnityEngine;

public class DragManager : MonoBehaviour
{
	public bool released = false;
	public bool isDragging = false;

	void OnMouseDown()
	{
		// Level bodies and bodies already placed stay where they are.
		if (released)
			return;

		GetComponentInChildren<Mass>().AutoSolveDrag();
	}

	void OnMouseDrag()
	{
		if (!isDragging)
			return;

		Vector3 position = Camera.main.ScreenToWorldPoint(Input.mousePosition);
		position.z = 0;
		transform.position = position;

		GetComponentInChildren<Mass>().Dragging(position.x, position.y);
	}

	void OnMouseUp()
	{
		if (isDragging)
			GetComponentInChildren<Mass>().AutoSolveDrop();
	}
}
