using System;
using UnityEngine;

public static class Common
{
	public static float FixedDeltaTime = 0.02f;
	public static float DeltaTime = 0.02f;

	// Set by the level menu, which is not part of this code.
	public static int LevelStarted = 1;

	// Half extents of the playing field.
	public static float x = 15;
	public static float y = 10;

	// The auto-solver's scan starts at the top-left corner.
	public static Vector2 SolveVector = new Vector2(-x, y);

	/// <summary>
	/// The point turned by angle degrees round the axis through the pivot.
	/// </summary>
	public static Vector3 RotateAround(Vector3 point, Vector3 pivot, Vector3 axis, float angle)
	{
		Vector3 v = point - pivot;
		Vector3 k = axis * (1f / axis.magnitude);
		double radians = angle * Math.PI / 180;
		float cos = (float)Math.Cos(radians);
		float sin = (float)Math.Sin(radians);
		float dot = k.x * v.x + k.y * v.y + k.z * v.z;
		Vector3 cross = new Vector3(k.y * v.z - k.z * v.y, k.z * v.x - k.x * v.z, k.x * v.y - k.y * v.x);

		return pivot + v * cos + cross * sin + k * (dot * (1 - cos));
	}

	/// <summary>
	/// The camera's shaken position at a time: smooth noise in x and y summed over octaves, each
	/// lacunarity times the frequency and persistance times the weight of the one before, swelled
	/// and faded by a slower noise at burstFrequency raised to burstContrast.
	/// </summary>
	public static Vector3 Shake2D(float amplitude, float frequency, int octaves, float persistance, float lacunarity, float burstFrequency, int burstContrast, float time, float z)
	{
		float shakeX = 0;
		float shakeY = 0;
		float weight = 1;

		for (int i = 0; i < octaves; i++)
		{
			shakeX += Noise(time * frequency) * weight;
			shakeY += Noise(time * frequency + 100) * weight;

			frequency *= lacunarity;
			weight *= persistance;
		}

		float burst = Mathf.Pow((Noise(time * burstFrequency + 200) + 1) / 2, burstContrast);

		return new Vector3(shakeX * amplitude * burst, shakeY * amplitude * burst, z);
	}

	// Value noise in [-1, 1]: random values at whole numbers, smoothly blended between them.
	static float Noise(float t)
	{
		int i = (int)Math.Floor(t);
		float f = t - i;
		float s = f * f * (3 - 2 * f);

		return Lattice(i) + (Lattice(i + 1) - Lattice(i)) * s;
	}

	static float Lattice(int n)
	{
		n = (n << 13) ^ n;
		return 1f - ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 1073741824f;
	}
}
