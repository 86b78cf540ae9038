using ElectricScooter;
using MelonLoader;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Skating;

[assembly: MelonInfo(typeof(ScooterMod), "Electric Scooter", "1.0.0", "Electric Scooter")]

namespace ElectricScooter;

/// <summary>
/// Poses every player on a skateboard as a scooter rider. The loader applies the assembly's Harmony
/// patches.
/// </summary>
public sealed class ScooterMod : MelonMod
{
	public override void OnLateUpdate()
	{
		foreach (Player player in Player.PlayerList)
		{
			Skateboard board = player.ActiveSkateboard;
			if (board != null)
			{
				RiderPose.Track(player, board, ScooterModel.Parts(board));
			}
		}
		RiderPose.LateTick();
	}
}
