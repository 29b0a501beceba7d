/*
 * Measures network use over a chosen number of seconds by reading three private game fields
 * through Harmony field references. Run resolves those fields, parses and clamps the duration, and
 * starts the Measure coroutine on the plugin. Measure calls Read every frame and once more at the
 * end, feeding per-connection counters and per-interval tallies. It then prints one line through
 * NetMeasure.Line, together with the nearest camp's revision change, that camp's serialized size,
 * and the count and total size of the settlers' objects.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
	// "vc_netstat" (test worlds): what this game's network use is made of, read from the game's
	// own counters (ZRpc's sent and received data and ZDOMan's sent and received objects, which
	// it counts before compressing), over the given seconds. Taken alongside: the nearest camp's
	// changes (its data revision) and size, and the settlers' count and size.
	internal sealed class NetStatCommand : ConsoleCommand
	{
		private static AccessTools.FieldRef<ZRpc, int> s_sentData;
		private static AccessTools.FieldRef<ZRpc, int> s_recvData;
		private static AccessTools.FieldRef<ZDOMan, float> s_statTimer;

		public override string Name => "vc_netstat";
		public override string Help => "VikingColonies (test worlds): 'vc_netstat [seconds]' measures what this game sends and receives over the network " +
			"(default 60 s, 10 to 900; the game's count, before compression) and the nearest camp's changes and size";
		public override bool IsCheat => true;

		public override void Run(string[] args)
		{
			if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
			try
			{
				// If any lookup throws, the command prints the reason and returns before measuring
				// anything.
				s_sentData = s_sentData ?? AccessTools.FieldRefAccess<ZRpc, int>("m_sentData");
				s_recvData = s_recvData ?? AccessTools.FieldRefAccess<ZRpc, int>("m_recvData");
				s_statTimer = s_statTimer ?? AccessTools.FieldRefAccess<ZDOMan, float>("m_statTimer");
			}
			catch (System.Exception e)
			{
				BuildCommand.Print("vc_netstat: the game's network counters weren't found (" + e.Message + ")");
				return;
			}
			// For example, "5" gives 10, "1000" gives 900, and "abc" or no argument gives 60. The
			// invariant culture makes "12.5" parse the same on every computer.
			float seconds = args != null && args.Length > 0
				&& float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float asked)
				? Mathf.Clamp(asked, 10f, 900f) : 60f;
			Plugin.Instance.StartCoroutine(Measure(seconds));
			BuildCommand.Print(System.FormattableString.Invariant($"vc_netstat: measuring for {seconds:0} s"));
		}

		private static IEnumerator Measure(float seconds)
		{
			var sent = new PerKeyCounter();
			var recv = new PerKeyCounter();
			var sentObjects = new PerSecondTally();
			var recvObjects = new PerSecondTally();
			// the nearest camp; its revision at the start, and its size at the end.
			ZDO camp = NearestCamp();
			// The id is kept so the end of the run can tell whether the same object is still
			// there.
			var campId = camp != null ? camp.m_uid : ZDOID.None;
			uint campStart = (uint)(camp != null ? camp.DataRevision : 0);
			float start = Time.realtimeSinceStartup;
			float until = start + seconds;
			while (Time.realtimeSinceStartup < until)
			{
				// Reads on every frame; yield return null waits one frame between reads.
				Read(sent, recv, sentObjects, recvObjects);
				yield return null;
			}
			// One last read after the loop, so the counts run up to the end.
			Read(sent, recv, sentObjects, recvObjects);
			// Real elapsed time, which can run past the requested seconds by up to one frame.
			float took = Time.realtimeSinceStartup - start;
			// -1 means no camp was within 100 m at the start, and -2 means the camp became invalid
			// or its uid changed. Otherwise the value is the revision difference: a start of 100
			// and an end of 130 gives 30.
			long camps = camp == null ? -1L : camp.IsValid() && camp.m_uid == campId ? camp.DataRevision - campStart : -2L;
			// the settlers: how many and how big together.
			var players = Citizen.All.Where(c => c != null).Select(c => c.GetComponent<ZNetView>())
				.Where(v => v != null && v.IsValid()).Select(v => v.GetZDO()).ToList();
			// The camp's size is taken only when camps is at least 0, because otherwise camp is
			// null or no longer the one measured.
			BuildCommand.Print(NetMeasure.Line(took, sent.Total, recv.Total, sentObjects.Total, recvObjects.Total,
				camps, camps >= 0 ? SizeOf(camp) : 0, players.Count, players.Sum(SizeOf)));
		}

		/// <summary>
		/// Each peer's counter is read with its ZRpc as the key. The object tallies get ZDOMan's
		/// stat timer along with the current counts.
		/// </summary>
		private static void Read(PerKeyCounter sent, PerKeyCounter recv, PerSecondTally sentObjects, PerSecondTally recvObjects)
		{
			if (ZNet.instance != null)
			{
				foreach (var peer in ZNet.instance.GetPeers())
				{
					if (peer?.m_rpc == null) continue;
					sent.Read(peer.m_rpc, s_sentData(peer.m_rpc));
					recv.Read(peer.m_rpc, s_recvData(peer.m_rpc));
				}
			}
			if (ZDOMan.instance != null)
			{
				float interval = s_statTimer(ZDOMan.instance);
				sentObjects.Read(interval, ZDOMan.instance.GetSentZDOs());
				recvObjects.Read(interval, ZDOMan.instance.GetRecvZDOs());
			}
		}

		/// <summary>
		/// Returns the nearest valid town hall's object if it lies within 100 m. It returns null
		/// when there is no local player, no town hall in range, or no valid network view.
		/// </summary>
		private static ZDO NearestCamp()
		{
			var player = Player.m_localPlayer;
			if (player == null) return null;
			var town = ColonyBuilding.TownHalls()
				.Where(h => h != null && h.IsValid)
				.OrderBy(h => Vector3.Distance(h.transform.position, player.transform.position))
				.FirstOrDefault();
			if (town == null || Vector3.Distance(town.transform.position, player.transform.position) > 100f) return null;
			var view = town.GetComponent<ZNetView>();
			return view != null && view.IsValid() ? view.GetZDO() : null;
		}

		/// <summary>
		/// The size of a full serialization of the object into a new package.
		/// </summary>
		private static int SizeOf(ZDO zdo)
		{
			var package = new ZPackage();
			zdo.Serialize(package);
			return package.Size();
		}
	}
}
