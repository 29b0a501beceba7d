/*
 * Inspects and tests ballistas near the local player, on test worlds only. Run gathers the
 * ballistas within 40 m. It then either starts the Test coroutine on the nearest one, or (after an
 * optional bolt load) prints each ballista's aim limits, eye offset, bolts and target, followed by
 * nearby characters that are neither players nor citizens. Test loads bolts, then places a monster
 * at three distances in turn and polls until it is damaged or time runs out. Both paths read the
 * ballista's target through the shared s_target field reference.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools;

/// <summary>
///     Inspection and a test for the nautical orders' ballistas, for the test worlds: 'vc_turret'
///     lists each ballista within 40 m with its aim limits, where its eye is, how many bolts it has,
///     and what it has in its sights, and the monsters near them; 'vc_turret load [n]' puts n bolts
///     (n defaults to 10) in each; 'vc_turret test [monster]' sets a monster 12, 20 and 28 m in
///     front of the nearest one, in turn, and says whether it was hit
/// </summary>
internal sealed class TurretCommand : ConsoleCommand
{
	/// <summary>
	///     The ballista's current target, which the game keeps private
	/// </summary>
	private static readonly AccessTools.FieldRef<Turret, Character> s_target =
		AccessTools.FieldRefAccess<Turret, Character>("m_target");

	/// <summary>
	///     vc_turret "test": drops a monster 12, 20 and 28 m out in front of the ballista, in turn,
	///     and says whether it was aimed at and hit
	/// </summary>
	private static IEnumerator Test(Turret t, string monster)
	{
		ZNetView turretView = t.GetComponent<ZNetView>();
		// Test takes its bolt name only from the first allowed-ammo entry, falling back to an
		// empty string; Run prefers m_defaultAmmo first.
		string ammo = t.m_allowedAmmo != null && t.m_allowedAmmo.Count > 0 &&
		              t.m_allowedAmmo[0].m_ammo != null
			? t.m_allowedAmmo[0].m_ammo.name
			: "";

		// Sends up to 30 add-bolt calls, stopping early if the view becomes invalid; how many
		// actually load is read back after the pause.
		for (int i = 0; i < 30 && turretView != null && turretView.IsValid(); i++)
		{
			turretView.InvokeRPC("RPC_AddAmmo", ammo);
		}

		yield return new WaitForSeconds(1f);
		BuildCommand.Print($"vc_turret test: {t.GetAmmo()} '{ammo}' bolts loaded");

		// Flattening the facing onto the ground plane keeps the distances horizontal even if the
		// ballista is tilted.
		Vector3 forward = t.transform.forward;
		forward.y = 0;
		forward.Normalize();
		int hits = 0;
		foreach (float distance in new[] { 12f, 20f, 28f })
		{
			Vector3 spot = t.transform.position + forward * distance;
			GameObject spawned = DevHelpers.Spawn(monster, spot);
			Character character = spawned != null ? spawned.GetComponent<Character>() : null;
			// A missing prefab or one without a Character ends the whole test, with no summary
			// line.
			if (character == null)
			{
				BuildCommand.Print($"vc_turret test: no '{monster}' to set out");
				yield break;
			}

			// Positive when the monster sits lower than the ballista's origin; for example, a
			// ballista at y 30 and a monster at y 27.5 gives 2.5.
			float below = t.transform.position.y - character.transform.position.y;
			float health = character.GetHealth();
			int bolts = t.GetAmmo();
			bool aimed = false;
			// Polls every 0.5 s, up to 50 times (25 s), until the character is gone, dead, or has
			// lost more than 0.01 health; aimed stays true once any poll sees the ballista
			// targeting it.
			for (float waited = 0; waited < 25f && character != null && !character.IsDead() &&
			                       character.GetHealth() >= health - 0.01f; waited += 0.5f)
			{
				yield return new WaitForSeconds(0.5f);
				aimed |= s_target(t) == character;
			}

			// Unity's null check treats a destroyed character as null, so a monster that vanished
			// counts as hit.
			bool hit = character == null || character.IsDead() || character.GetHealth() < health - 0.01f;
			if (hit)
			{
				hits++;
			}

			BuildCommand.Print(
				$"vc_turret test: {monster} {distance:0} m out, {below:0.0} m below: " +
				$"{(hit ? "hit" : "not hit")}, aimed at {(aimed ? "yes" : "no")}, " +
				$"{bolts - t.GetAmmo()} bolts shot");
			// Only a survivor is still around to remove before the next distance.
			if (character != null)
			{
				ZNetScene.instance.Destroy(character.gameObject);
			}

			yield return new WaitForSeconds(1f);
		}

		BuildCommand.Print($"vc_turret test: {hits} of 3 hit");
	}

	public override string Name => "vc_turret";

	public override string Help =>
		"VikingColonies (test worlds): " +
		"'vc_turret' lists the ballistas within 40 m (their aim limits, eye, bolts, target) and the " +
		"monsters near them; 'vc_turret load [n]' puts n bolts (10) in each; 'vc_turret test [monster]' " +
		"sets a monster (a Greyling) 12, 20 and 28 m in front of the nearest ballista in turn and says " +
		"whether it was hit";

	public override bool IsCheat => true;

	public override void Run(string[] args)
	{
		Player? player = Player.m_localPlayer;
		if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
		{
			BuildCommand.Print("vc_turret: test worlds only");
			return;
		}

		// Distance is straight-line in 3D, so height differences count toward the 40 m.
		var turrets = UnityEngine.Object.FindObjectsByType<Turret>(FindObjectsSortMode.None)
			.Where(t => t != null && Vector3.Distance(t.transform.position, player.transform.position) <= 40f)
			.ToArray();
		if (turrets.Length == 0)
		{
			BuildCommand.Print("vc_turret: no ballista within 40 m");
			return;
		}

		// "test" is checked before "load", and the coroutine runs on the plugin, so Run returns
		// before any result is printed.
		if (args is { Length: > 0 } && args[0].ToLowerInvariant() == "test")
		{
			var nearest = turrets.OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position))
				.First();
			Plugin.Instance.StartCoroutine(Test(nearest, args.Length > 1 ? args[1] : "Greyling"));
			return;
		}

		bool load = args is { Length: > 0 } && args[0].ToLowerInvariant() == "load";
		// A missing or unparsable number gives 10; a zero or negative one makes the load loop add
		// nothing.
		int count = load && args.Length > 1 && int.TryParse(args[1], out int n) ? n : 10;
		foreach (Turret t in turrets)
		{
			ZNetView turretView = t.GetComponent<ZNetView>();
			// Prefers the default bolt, then the first allowed one, else an empty name.
			string ammo =
				t.m_defaultAmmo != null
					? t.m_defaultAmmo.name
					: t.m_allowedAmmo != null && t.m_allowedAmmo.Count > 0 && t.m_allowedAmmo[0].m_ammo != null
						? t.m_allowedAmmo[0].m_ammo.name
						: "";
			if (load && turretView != null && turretView.IsValid())
			{
				for (int i = 0; i < count; i++)
				{
					turretView.InvokeRPC("RPC_AddAmmo", ammo);
				}
			}

			// The offset is in world axes. The print splits it into height and the horizontal
			// distance from the origin, so "forward" is that distance in any direction.
			Vector3 eye = t.m_eye != null ? t.m_eye.transform.position - t.transform.position : Vector3.zero;
			Character target = s_target(t);
			BuildCommand.Print(
				$"vc_turret: ballista at ({t.transform.position.x:0.0}, {t.transform.position.y:0.0}, {t.transform.position.z:0.0}) facing " +
				$"{t.transform.eulerAngles.y:0}°: eye {eye.y:0.00} m up, {new Vector2(eye.x, eye.z).magnitude:0.00} " +
				$"m forward; aims within {t.m_horizontalAngle:0}° sideways and {t.m_verticalAngle:0}° up or down, " +
				$"sees {t.m_viewDistance:0} m; {t.GetAmmo()} of {t.m_maxAmmo} '{ammo}' bolts" +
				(load ? $" (+{count})" : "") +
				"; target " + (target != null
					? $"{target.m_name} {Vector3.Distance(target.transform.position, t.transform.position):0} m"
					: "none"));
		}

		// Uses 45 m from any ballista, measured from the ballistas and not from the player.
		foreach (Character character in Character.GetAllCharacters().Where(c =>
			         c != null && !c.IsPlayer() && c.GetComponent<Citizen>() == null &&
			         turrets.Any(t => Vector3.Distance(c.transform.position, t.transform.position) <= 45f)))
		{
			Turret nearest = turrets.OrderBy(t => Vector3.Distance(t.transform.position, character.transform.position))
				.First();
			// offset.y is positive above the nearest ballista and negative below it.
			Vector3 offset = character.transform.position - nearest.transform.position;
			BuildCommand.Print(
				$"vc_turret: {character.m_name} {new Vector2(offset.x, offset.z).magnitude:0.0} m out and {offset.y:0.0} m below/above: " +
				$"health {character.GetHealth():0}/{character.GetMaxHealth():0}");
		}
	}
}
