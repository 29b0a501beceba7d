/*
 * Describes the gathering places colonists can use: seats, fires and props. Each holds references
 * to live game objects that can disappear, so each exposes Valid. Callers should check it before
 * reading SeatPlace.Point or FirePlace.Position, which dereference those objects without null
 * checks.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    // One social node a colonist can do something at: a seat, an open fire
    // ring, or a fire under a roof.
    internal sealed class SeatPlace
    {
        public Chair Chair;
        public bool Roofed;
        public string Id;
        /// <summary>
        /// Requires both the chair and its attach point, because Point reads the attach point
        /// directly.
        /// </summary>
        public bool Valid { get { return Chair != null && Chair.m_attachPoint != null; } }
        public Vector3 Point { get { return Chair.m_attachPoint.position; } }
    }

    internal sealed class FirePlace
    {
        public Fireplace Fire;
        public ZNetView View;
        public bool Roofed;
        public string Id;
        public bool AtHall;
        public bool InHut;
        public float Radius;
        public bool Cooks;
        public bool Valid { get { return Fire != null && View != null && View.IsValid(); } }
        /// <summary>
        /// Checks Valid first, so a destroyed fire reads as not burning instead of throwing.
        /// </summary>
        public bool Burning { get { return Valid && Fire.IsBurning(); } }
        public Vector3 Position { get { return Fire.transform.position; } }
    }

    internal sealed class PropPlace
    {
        public Prop Kind;
        public Piece Piece;
        public Character Creature;
        public string Id;
        public bool Roofed;
        public int Capacity;
        /// <summary>
        /// These lists start empty rather than null, so they can be added to immediately.
        /// </summary>
        public List<Vector3> Spots = new List<Vector3>();
        public List<SeatPlace> Seats = new List<SeatPlace>();
        public List<Vector3> Around = new List<Vector3>();
        public bool Valid
        {
            get
            {
                // A prop backed by a piece is valid whenever the piece exists. Otherwise it needs
                // a creature that is still alive.
                if (Piece != null) { return true; }
                return Creature != null && !Creature.IsDead();
            }
        }
        public Vector3 Position
        {
            // Prefers the piece, then the creature, and falls back to the world origin when
            // neither is set, so check Valid first.
            get { return Piece != null ? Piece.transform.position : (Creature != null ? Creature.transform.position : Vector3.zero); }
        }
    }
}
