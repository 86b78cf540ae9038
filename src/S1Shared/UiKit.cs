using UnityEngine;

namespace S1Shared;

/// <summary>Finding the pieces of the game's objects.</summary>
public static class UiKit
{
	/// <summary>The first T on the component's object or below it, or null where there is none.</summary>
	public static T InChildren<T>(Component component) where T : Component
	{
		foreach (T found in UnityQuery.GetComponentsInChildren<T>(component.transform, true))
		{
			return found;
		}
		return null;
	}
}
