/*
 * Each Rescan, run every five seconds or at once when the building level changes, casts a box over
 * the room footprint, judges each networked container found through StorehouseRules and rebuilds
 * the chest list sorted by distance. Containers that join are given a StorageModule when they lack
 * one. After each scan the owner also calls TakeDownOnceEmptied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Buildings
{
  /// <summary>
  /// Finds the chests standing inside the building's room footprint and
  /// keeps the list of those that join its store.
  /// </summary>
  public class StorehouseModule : MonoBehaviour
  {
    private static int s_mask;
    private const float RescanSeconds = 5f;

    /// <summary>
    /// Hit buffer shared by every storehouse; Rescan doubles it whenever a query fills it.
    /// </summary>
    private static Collider[] s_hits = new Collider[256];

    private ZNetView _nview;
    private ColonyBuilding _building;
    private ConstructionModule _site;
    private readonly List<StorageModule> _chests = new List<StorageModule>();
    private readonly List<Piece> _standing = new List<Piece>();
    private int _level = -1;
    private float _nextScan;

    /// <summary>
    /// Replaces the shared buffer with one of the given size, so the growth loop in Rescan can be
    /// reached.
    /// </summary>
    internal static void ShrinkBufferForTest(int size)
    {
      s_hits = new Collider[size];
    }

    /// <summary>
    /// Destroyed chests compare equal to null in Unity and are pruned before the list is returned.
    /// </summary>
    public IReadOnlyList<StorageModule> Chests
    {
      get
      {
        _chests.RemoveAll(c => c == null);
        return _chests;
      }
    }

    public IReadOnlyList<Piece> StandingInside
    {
      get
      {
        _standing.RemoveAll(p => p == null);
        return _standing;
      }
    }

    /// <summary>
    /// True while the store may be used: always, except while its site is
    /// being taken down or is closing its store.
    /// </summary>
    public bool Open
    {
      get
      {
        return _site == null || (!_site.IsTakingDown && !_site.IsClosingStore);
      }
    }

    private void Awake()
    {
      _nview = GetComponent<ZNetView>();
      _building = GetComponent<ColonyBuilding>();
      _site = GetComponent<ConstructionModule>();
    }

    private void Update()
    {
      if (_nview == null || !_nview.IsValid() || _building == null) return;
      var level = _building.Level;
      // Skips until the rescan time comes, unless the level changed.
      if (Time.time < _nextScan && level == _level) return;
      _level = level;
      Rescan();
      if (_site != null && _nview.IsOwner()) _site.TakeDownOnceEmptied();
    }

    public void Rescan()
    {
      _nextScan = Time.time + RescanSeconds;
      var room = _site != null ? _site.RoomFootprint : null;
      if (room == null) return;
      var inside = room.Grow(-0.5f);
      if (s_mask == 0) s_mask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle");
      var ground = transform.position.y;
      // Center at ground + 3.75 with half height 4.25 spans from 0.5 below the ground to 8 above
      // it.
      var center = new Vector3(room.Centre.X, ground + 3.75f, room.Centre.Z);
      var half = new Vector3(room.HalfX + 0.5f, 4.25f, room.HalfZ + 0.5f);
      var count = Physics.OverlapBoxNonAlloc(center, half, s_hits, room.Rotation.U(), s_mask, QueryTriggerInteraction.Collide);
      // A full buffer may mean results were cut off, so it is doubled and the query repeated.
      while (count == s_hits.Length)
      {
        s_hits = new Collider[s_hits.Length * 2];
        count = Physics.OverlapBoxNonAlloc(center, half, s_hits, room.Rotation.U(), s_mask, QueryTriggerInteraction.Collide);
      }
      var found = new List<StorageModule>();
      _standing.Clear();
      for (var i = 0; i < count; i++)
      {
        var container = s_hits[i] != null ? s_hits[i].GetComponentInParent<Container>() : null;
        if (container == null || container.gameObject == gameObject) continue;
        var nview = container.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) continue;
        var standsInside = inside.Contains(container.transform.position.V());
        var piece = container.GetComponent<Piece>();
        var isBuilding = container.GetComponent<ColonyBuilding>() != null;
        var onWheels = container.GetComponent<Vagon>() != null
          || container.GetComponentInParent<Ship>() != null;
        var height = container.transform.position.y - ground;
        // Privacy is passed as false here, so private chests are still listed as standing inside
        // even though the next test keeps them out of the store.
        if (StorehouseRules.Joins(standsInside, piece != null, isBuilding, false, onWheels, height)
            && !_standing.Contains(piece))
          _standing.Add(piece);
        if (!StorehouseRules.Joins(standsInside, piece != null, isBuilding, container.m_privacy == Container.PrivacySetting.Private, onWheels, height))
          continue;
        var module = container.GetComponent<StorageModule>()
          ?? container.gameObject.AddComponent<StorageModule>();
        if (!found.Contains(module)) found.Add(module);
      }
      var me = transform.position;
      // Nearest chests come first.
      found = found.OrderBy(s => (s.transform.position - me).sqrMagnitude).ToList();
      var before = Chests.ToList();
      var added = found.Count(s => !before.Contains(s));
      var removed = before.Count(s => !found.Contains(s));
      _chests.Clear();
      _chests.AddRange(found);
      // Logs only when membership changed.
      if (added > 0 || removed > 0)
        Log.Info($"{_building.TypeId} {_building.Id} store: {found.Count} chests inside ({added} joined, {removed} left)");
    }
  }
}
