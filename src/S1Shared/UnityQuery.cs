using System.Collections.Generic;
using UnityEngine;

namespace S1Shared;

/// <summary>Queries over the scene's transform hierarchy.</summary>
public static class UnityQuery
{
	/// <summary>
	/// Every T on root and below it, each parent before its children and the children in their order;
	/// objects that are not active in the hierarchy only when includeInactive is set.
	/// </summary>
	public static List<T> GetComponentsInChildren<T>(Transform root, bool includeInactive)
	{
		List<T> found = new();
		Collect(root, includeInactive, found);
		return found;
	}

	private static void Collect<T>(Transform transform, bool includeInactive, List<T> found)
	{
		if (!includeInactive && !transform.gameObject.activeInHierarchy)
		{
			return;
		}
		found.AddRange(transform.GetComponents<T>());
		for (int i = 0; i < transform.childCount; i++)
		{
			Collect(transform.GetChild(i), includeInactive, found);
		}
	}
}
