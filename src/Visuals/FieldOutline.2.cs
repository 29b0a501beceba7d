using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Visuals
{
    /// <summary>
    /// Where a field will be worked: marks around its square while you place one, or while you look at one
    /// with the hammer or cultivator equipped. The marks are pooled instances of the workbench area marker's
    /// own segment, never parented to anything but this object.
    /// </summary>
    internal sealed class FieldOutline : MonoBehaviour
    {
        private const float MarkSpacing = 0.6f;
        private const float LingerSeconds = 2f;

        private static readonly FieldInfo PlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");

        private readonly List<GameObject> _marks = new List<GameObject>();
        private GameObject _markPrefab;
        private bool _warned;
        private FieldMarker _looked;
        private float _linger;
        private int _used;

        private void Update()
        {
            _used = 0;
            var player = Player.m_localPlayer;
            // While a field is being placed, the looked-at field is not outlined and its linger is
            // not counted down.
            if (player != null && !ShowPlacing(player)) ShowLooked(player);
            // deactivate the marks no square used this frame
            for (int i = _used; i < _marks.Count; i++)
                if (_marks[i] != null && _marks[i].activeSelf) _marks[i].SetActive(false);
        }

        private bool ShowPlacing(Player player)
        {
            if (!player.InPlaceMode()) return false;
            var piece = player.GetSelectedPiece();
            if (piece == null || Utils.GetPrefabName(piece.gameObject) != "vc_field_marker") return false;
            var ghost = PlacementGhost?.GetValue(player) as GameObject;
            if (ghost == null || !ghost.activeInHierarchy) return false;
            // A field being placed is always drawn at size 5.
            Square(ghost.transform.position, ghost.transform.rotation, 5);
            return true;
        }

        private void ShowLooked(Player player)
        {
            var under = player.GetHoverObject();
            // the hover target is often a child of the marker
            var marker = under != null ? under.GetComponentInParent<FieldMarker>() : null;
            bool armed = false;
            foreach (var item in player.GetInventory().GetEquippedItems())
                if (item != null && (item.m_shared.m_name == "$item_hammer" || item.m_shared.m_name == "$item_cultivator")) armed = true;

            if (marker != null && armed) { _looked = marker; _linger = LingerSeconds; }
            else _linger -= Time.deltaTime;

            if (_looked != null && _linger > 0f) Square(_looked.transform.position, _looked.transform.rotation, _looked.Size);
        }

        /// <summary>Marks along the square's perimeter, each set on the ground it stands over.</summary>
        private void Square(Vector3 centre, Quaternion rotation, int size)
        {
            // What 1.25 does is set by FieldGrid, so it is passed on unchanged here.
            var perimeter = FieldGrid.Corners(centre.V(), rotation.Q(), size, 1.25f);
            for (int i = 0; i < perimeter.Length; i++)
            {
                var a = perimeter[i].U();
                var b = perimeter[(i + 1) % perimeter.Length].U();
                var along = b - a;
                along.y = 0f;
                // Each side gets at least one mark, spaced close to MarkSpacing. A 6 m side gets
                // 10 marks, centred in tenths of it.
                int marks = Mathf.Max(1, Mathf.RoundToInt(along.magnitude / MarkSpacing));
                // Zero-length sides skip LookRotation, which has no direction to point along.
                var look = along.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(along) : Quaternion.identity;
                for (int m = 0; m < marks; m++)
                {
                    var position = Vector3.Lerp(a, b, (m + 0.5f) / marks);
                    // each mark follows the ground it stands over
                    position.y = ZoneSystem.instance.GetGroundHeight(position) + 0.05f;
                    var mark = Mark();
                    // If the marker prefab is missing, the whole square is given up for this
                    // frame.
                    if (mark == null) return;
                    mark.transform.SetPositionAndRotation(position, look);
                }
            }
        }

        private GameObject Mark()
        {
            if (_markPrefab == null)
            {
                // the segment the workbench's area marker stamps round its circle; copies of it along the perimeter draw the square
                var workbench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                var station = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
                var projector = station != null && station.m_areaMarker != null ? station.m_areaMarker.GetComponent<CircleProjector>() : null;
                _markPrefab = projector != null ? projector.m_prefab : null;
                if (_markPrefab == null)
                {
                    if (!_warned) Log.Warn("Workbench area marker not found; field outlines are disabled.");
                    _warned = true;
                    return null;
                }
            }
            if (_used >= _marks.Count || _marks[_used] == null)
            {
                // Marks are parented to this object, so they go with it when it is destroyed.
                var made = Instantiate(_markPrefab, transform);
                made.name = "vc_field_mark";
                if (_used < _marks.Count) _marks[_used] = made; else _marks.Add(made);
            }
            var m = _marks[_used++];
            // SetActive is called only when the state changes, to avoid redundant calls on the
            // many marks.
            if (!m.activeSelf) m.SetActive(true);
            return m;
        }
    }
}
