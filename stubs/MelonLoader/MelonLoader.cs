// Stand-in for the mod loader (MelonLoader): the mod's base class, its log and the attribute that names the
// mod, only what the mod calls. Not the loader.
using System;

namespace MelonLoader;

public abstract class MelonMod
{
	/// <summary>Called by the loader once a frame, after the engine's late frame.</summary>
	public virtual void OnLateUpdate()
	{
	}
}

public static class MelonLogger
{
	public static void Warning(string message) => Console.WriteLine("[Warning] " + message);
}

/// <summary>Names the mod class the loader creates.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
	public MelonInfoAttribute(Type type, string name, string version, string author)
	{
		SystemType = type;
	}

	public Type SystemType { get; }
}
