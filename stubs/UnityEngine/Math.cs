// Stand-in for the Unity engine's math types (UnityEngine): Vector3, Quaternion and Mathf with real math, in
// the engine's conventions (left-handed, degrees, x right, y up, z forward). Not the engine.
using System;
using Numerics = System.Numerics;

namespace UnityEngine;

public struct Vector3
{
	public float x;
	public float y;
	public float z;

	public Vector3(float x, float y, float z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static Vector3 zero => new(0f, 0f, 0f);
	public static Vector3 up => new(0f, 1f, 0f);
	public static Vector3 right => new(1f, 0f, 0f);
	public static Vector3 forward => new(0f, 0f, 1f);
	public static Vector3 back => new(0f, 0f, -1f);

	public float sqrMagnitude => x * x + y * y + z * z;
	public float magnitude => MathF.Sqrt(sqrMagnitude);
	public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static Vector3 operator *(float d, Vector3 a) => a * d;
	public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

	public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
	public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);

	public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
	{
		float square = planeNormal.sqrMagnitude;
		return square < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / square);
	}

	/// <summary>The unsigned angle in degrees, 0 where either vector is zero.</summary>
	public static float Angle(Vector3 from, Vector3 to)
	{
		float lengths = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
		return lengths < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(from, to) / lengths, -1f, 1f)) * Mathf.Rad2Deg;
	}

	public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
	{
		return Dot(axis, Cross(from, to)) < 0f ? -Angle(from, to) : Angle(from, to);
	}

	/// <summary>
	/// Prints three decimals in the current culture, unlike Unity, whose default ToString gives two
	/// decimals in the invariant culture.
	/// </summary>
	public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";
}

/// <summary>A rotation; a * b turns by b first, then by a.</summary>
public struct Quaternion
{
	public float x;
	public float y;
	public float z;
	public float w;

	private Quaternion(Numerics.Quaternion q)
	{
		x = q.X;
		y = q.Y;
		z = q.Z;
		w = q.W;
	}

	private Numerics.Quaternion Value => new(x, y, z, w);

	public static Quaternion identity => new(Numerics.Quaternion.Identity);

	public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.Value * b.Value);

	public static Vector3 operator *(Quaternion rotation, Vector3 point)
	{
		Numerics.Vector3 turned = Numerics.Vector3.Transform(new Numerics.Vector3(point.x, point.y, point.z), rotation.Value);
		return new Vector3(turned.X, turned.Y, turned.Z);
	}

	public static Quaternion Inverse(Quaternion rotation) => new(Numerics.Quaternion.Inverse(rotation.Value));

	public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new(Numerics.Quaternion.Slerp(a.Value, b.Value, Mathf.Clamp(t, 0f, 1f)));

	public static Quaternion AngleAxis(float angle, Vector3 axis)
	{
		Vector3 unit = axis.normalized;
		return unit.sqrMagnitude < 0.5f ? identity : new(Numerics.Quaternion.CreateFromAxisAngle(new Numerics.Vector3(unit.x, unit.y, unit.z), angle * Mathf.Deg2Rad));
	}

	/// <summary>Turns by z degrees about forward, then x about right, then y about up.</summary>
	public static Quaternion Euler(Vector3 euler) => AngleAxis(euler.y, Vector3.up) * AngleAxis(euler.x, Vector3.right) * AngleAxis(euler.z, Vector3.forward);

	public static Quaternion FromToRotation(Vector3 from, Vector3 to)
	{
		Vector3 axis = Vector3.Cross(from, to);
		float angle = Vector3.Angle(from, to);
		if (axis.sqrMagnitude < 1e-12f)
		{
			if (angle < 90f)
			{
				return identity;
			}
			// Opposite vectors: any axis across them turns one onto the other.
			axis = Vector3.Cross(from, Vector3.right);
			axis = axis.sqrMagnitude > 1e-12f ? axis : Vector3.Cross(from, Vector3.up);
		}
		return AngleAxis(angle, axis);
	}

	/// <summary>The rotation whose forward is forward and whose up lies toward upwards.</summary>
	public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
	{
		Vector3 z = forward.normalized;
		Vector3 x = Vector3.Cross(upwards, z).normalized;
		if (z.sqrMagnitude < 0.5f || x.sqrMagnitude < 0.5f)
		{
			return FromToRotation(Vector3.forward, forward);
		}
		Vector3 y = Vector3.Cross(z, x);
		Numerics.Matrix4x4 basis = new(x.x, x.y, x.z, 0f, y.x, y.y, y.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f);
		return new(Numerics.Quaternion.CreateFromRotationMatrix(basis));
	}
}

public static class Mathf
{
	public const float Deg2Rad = MathF.PI / 180f;
	public const float Rad2Deg = 180f / MathF.PI;

	public static float Abs(float f) => MathF.Abs(f);
	public static float Sqrt(float f) => MathF.Sqrt(f);
	public static float Min(float a, float b) => a < b ? a : b;
	public static float Max(float a, float b) => a > b ? a : b;
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

	public static float Max(params float[] values)
	{
		float max = values.Length > 0 ? values[0] : 0f;
		foreach (float value in values)
		{
			max = Max(max, value);
		}
		return max;
	}
}
