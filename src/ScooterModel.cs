using ScheduleOne.Skating;
using UnityEngine;

namespace ElectricScooter;

/// <summary>
/// The scooter's parts on a skateboard: a handlebar above the deck with a grip on each side. Plain objects
/// with no meshes stand in for the art.
/// </summary>
internal static class ScooterModel
{
	private const string Name = "Electric Scooter";
	/// <summary>
	/// In the deck's space, in world units: the bar's rest height above the deck's top, how far ahead of the
	/// deck's centre it stands, and each grip's distance from the middle.
	/// </summary>
	private const float BarHeight = 0.8f;
	private const float BarAhead = 0.35f;
	private const float GripX = 0.22f;

	/// <summary>
	/// The parts under this board, lined up with the deck and with their origin on its top: made the first
	/// time, found again after.
	/// </summary>
	public static Transform Parts(Skateboard board)
	{
		Transform deck = board.transform;
		for (int i = 0; i < deck.childCount; i++)
		{
			if (deck.GetChild(i).name == Name)
			{
				return deck.GetChild(i);
			}
		}
		Transform parts = new GameObject(Name).transform;
		parts.SetParent(deck, false);
		Part(parts, "Bar", 0f, 0.03f, GripX);
		Part(parts, "Grip", -GripX, 0.035f, 0.06f);
		Part(parts, "Grip", GripX, 0.035f, 0.06f);
		return parts;
	}

	/// <summary>
	/// A cylinder across the deck: thickness on its x and z, half its length on its y, which is turned
	/// onto the deck's right.
	/// </summary>
	private static void Part(Transform parts, string name, float x, float thickness, float halfLength)
	{
		Transform part = new GameObject(name).transform;
		part.SetParent(parts, false);
		part.localPosition = new Vector3(x, BarHeight, BarAhead);
		part.localRotation = Quaternion.AngleAxis(90f, Vector3.forward);
		part.localScale = new Vector3(thickness, halfLength, thickness);
	}

	/// <summary>Raises the bar and both grips by rise above their rest height along the parts' up; 0 puts them back.</summary>
	public static void RaiseHandlebar(Transform parts, float rise)
	{
		for (int i = 0; i < parts.childCount; i++)
		{
			Transform part = parts.GetChild(i);
			if (part.name == "Bar" || part.name == "Grip")
			{
				part.localPosition = new Vector3(part.localPosition.x, BarHeight + rise, part.localPosition.z);
			}
		}
	}
}
