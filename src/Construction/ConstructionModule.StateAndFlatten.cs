/*
 * Holds the state of one construction site. Caches keep the unpacked plan, take-away list, build
 * order, house record and hut pieces until their source changes. Per-prefab answers are shared by
 * all sites, and other fields track rescans asked for from outside. Flatten is a coroutine, so it
 * only advances while Unity drives it, and each pass it re-reads the live ground through GroundOps
 * instead of trusting the first measurement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
	/// <summary>
	/// One per placed construction site.
	/// </summary>
	public partial class ConstructionModule : MonoBehaviour
	{
		// Every live site.
		private static readonly List<ConstructionModule> s_all = new List<ConstructionModule>();

		/// <summary>
		/// The plan and the take-away list, unpacked once and reused until their content changes.
		/// </summary>
		private readonly ContentCache<List<PlannedPiece>> _planCache =
			new ContentCache<List<PlannedPiece>>();
		private readonly ContentCache<List<PlannedPiece>> _takeAwayCache =
			new ContentCache<List<PlannedPiece>>();

		/// <summary>
		/// Static, so every site shares this one empty list, and anything added to it would show up
		/// at all of them.
		/// </summary>
		private static readonly List<PlannedPiece> s_noPlan = new List<PlannedPiece>();

		/// <summary>
		/// The build order, decoded again only when its text changes.
		/// </summary>
		private readonly TextCache<BuildOrderRecord> _orderCache =
			new TextCache<BuildOrderRecord>(BuildOrderRecord.Decode);

		// One plan per prefab, worked out once.
		private readonly Dictionary<string, List<Vector3>> _planByPrefab =
			new Dictionary<string, List<Vector3>>();

		// The cleared floors fed to the shaping.
		private List<Footprint> _landings = new List<Footprint>();

		/// <summary>
		/// The house record and its pieces, decoded again only when the record changes.
		/// </summary>
		private readonly TextCache<HouseRecord> _houseCache =
			new TextCache<HouseRecord>(HouseRecord.Decode);
		private readonly ContentCache<List<HousePiece>> _housePiecesCache =
			new ContentCache<List<HousePiece>>();

		/// <summary>
		/// A shared empty list for hut pieces, static like s_noPlan.
		/// </summary>
		private static readonly List<HousePiece> s_noHousePieces = new List<HousePiece>();

		private readonly HashSet<string> _houseRefused = new HashSet<string>();

		// Prefab names answered once each — prefabs never change at runtime.
		private static readonly Dictionary<string, bool> s_isPlant = new Dictionary<string, bool>();

		// Per-prefab cost maps answered once each.
		private static readonly Dictionary<string, Dictionary<string, int>> s_raiseCosts =
			new Dictionary<string, Dictionary<string, int>>();

		internal string HouseFirstRefusedForTest { get; set; } = "";
		/// <summary>
		/// Starts at negative infinity, so it lies before any time the clock can report.
		/// </summary>
		private double _campRedAt = double.NegativeInfinity;

		/// <summary>
		/// What was cleared under each finished hut, read back from the save.
		/// </summary>
		private IReadOnlyList<Footprint> _houseLandings = new List<Footprint>();
		private static readonly List<PutBackRecord> s_noPutBacks = new List<PutBackRecord>();
		private readonly TextCache<List<PutBackRecord>> _housePutBacksCache =
			new TextCache<List<PutBackRecord>>(HouseBreaks.Unpack);

		internal string RepairSkipForTest { get; private set; } = "";

		private float _houseFactsAt = float.NegativeInfinity;

		// A full rescan asked for from outside, with its cause and the callers waiting on it.
		private float _rescanAskedAt = -1f;
		private string _rescanWhy = "";

		private string _rescanAgainWhy = "";

		private string _rescanHeldWhy = "";
		private readonly List<Action<bool>> _rescanWaiting = new List<Action<bool>>();

		// Parts picked off the hut in the last sweep.
		private List<HousePiece> _rescanDropped = new List<HousePiece>();
		/// <summary>
		/// Starts far below any game time, since Time.time never goes negative.
		/// </summary>
		private float _rescanDroppedAt = -1000f;

		// Levels the ground in up to three passes, re-measuring after each, then smooths.
		private IEnumerator Flatten(List<Vector3> levels, List<Vector3> smooths, float ground)
		{
			// At most three passes. The loop also ends as soon as a re-measure finds nothing left
			// to level, and a list that is empty from the start skips levelling and goes straight
			// to smoothing.
			for (int pass = 0; pass < 3 && levels.Count > 0; pass++)
			{
				foreach (Vector3 at in levels)
				{
					GroundShaper.Level(at);
					// Each point waits FinishStepSeconds before the next one, so the shaping is
					// spread over many frames.
					yield return new WaitForSeconds(FinishStepSeconds);
				}
				yield return new WaitForSeconds(1f);
				// Re-measures after a one-second settle and replaces only the local list, leaving
				// the caller's list untouched. For example, if two of ten spots are still off, the
				// next pass visits just those two.
				levels = GroundOps(ground, null).Select((GroundOp o) => CoreVectors.U(o.Position)).ToList();
			}
			// Smoothing runs once over the given points and is never re-measured.
			foreach (Vector3 at in smooths)
			{
				GroundShaper.Smooth(at);
				yield return new WaitForSeconds(FinishStepSeconds);
			}
			yield return new WaitForSeconds(FinishStepSeconds);
		}
	}
}
