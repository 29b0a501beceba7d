/*
 * Keeps the list of broken pieces that settlers owe a repair and applies the reports workers send
 * about them. A report names a piece by prefab and position. Apply finds the matching record and
 * moves it through claim, note, failure, back or skipped. Pack and Unpack store the whole list as
 * one text value, keyed by index so the order survives. Add lists or reopens breaks, and Next
 * hands out the lowest free piece that leans on no other open piece. Close drops records a later
 * scan shows standing again, and HouseRescans decides when such a scan may run.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    public sealed class HouseBackReport
    {
        public string Who = "";
        public string Prefab = "";
        public Vec3 Position;
        public HouseBackResult Result;
        public string Text = "";

        /// <summary>
        /// Null text fields are written as empty strings, so a report always carries all five keys.
        /// </summary>
        public string Encode() => RecordCodec.Encode(
            new KeyValuePair<string, string>("w", Who ?? ""),
            new KeyValuePair<string, string>("p", Prefab ?? ""),
            new KeyValuePair<string, string>("at", RecordCodec.FormatFloats(new[] { Position.X, Position.Y, Position.Z })),
            new KeyValuePair<string, string>("r", RecordCodec.FormatInt((int)Result)),
            new KeyValuePair<string, string>("t", Text ?? ""));

        /// <summary>
        /// Rejects a report with no prefab or a position that is not three floats. A missing or
        /// unparsable result falls to -1 and passes only if the enum defines that value.
        /// </summary>
        public static HouseBackReport? Decode(string? text)
        {
            var fields = RecordCodec.Decode(text ?? "");
            string prefab = RecordCodec.Get(fields, "p");
            float[]? at = RecordCodec.ParseFloats(RecordCodec.Get(fields, "at"), 3);
            int result = RecordCodec.ParseInt(RecordCodec.Get(fields, "r"), -1);
            if (prefab.Length == 0 || at == null || !Enum.IsDefined(typeof(HouseBackResult), result)) return null;
            return new HouseBackReport
            {
                Who = RecordCodec.Get(fields, "w"),
                Prefab = prefab,
                Position = new Vec3(at[0], at[1], at[2]),
                Result = (HouseBackResult)result,
                Text = RecordCodec.Get(fields, "t"),
            };
        }
    }

    public static class HouseBreaks
    {
        /// <summary>
        /// A claim lapses once more than 120 s have passed since it was taken. For example, a claim
        /// made at 100 still holds at 220 and is free at 220.1.
        /// </summary>
        public const double ClaimSeconds = 120.0;
        /// <summary>
        /// A piece put back and broken again within this many seconds counts as a failed repair
        /// rather than a fresh break.
        /// </summary>
        public const double FallsAgainSeconds = 300.0;
        /// <summary>
        /// Cap on the in-hole positions stored per record, applied on add, pack and unpack alike.
        /// </summary>
        public const int MostInHole = 8;
        /// <summary>
        /// Longest waits-for note kept; longer report text is cut to this many characters.
        /// </summary>
        public const int WaitsForMost = 200;
        public const float RecentlyListedSeconds = 10f;

        /// <summary>
        /// Null entries are dropped before numbering, so the keys run 0, 1, 2 without gaps. At most
        /// 500 rows are written, the same limit Add and Unpack keep.
        /// </summary>
        public static string Pack(IList<PutBackRecord>? list)
        {
            if (list == null || list.Count == 0) return "";
            return RecordCodec.Encode(list.Where(p => p != null).Take(500).Select((p, i) =>
                new KeyValuePair<string, string>(RecordCodec.FormatInt(i), Row(p))));
        }

        /// <summary>
        /// Each record becomes a nested encoded row. The optional nd and ih keys are written only
        /// when they have content, and Unpack reads a missing key as empty.
        /// </summary>
        private static string Row(PutBackRecord putBack)
        {
            var head = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("r", putBack.Encode()),
                new KeyValuePair<string, string>("cb", putBack.ClaimBy ?? ""),
                new KeyValuePair<string, string>("ca", putBack.ClaimAt.ToString("R", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("sa", putBack.StateAt.ToString("R", CultureInfo.InvariantCulture)),
            };
            if (!string.IsNullOrEmpty(putBack.WaitsFor)) head.Add(new KeyValuePair<string, string>("nd", putBack.WaitsFor));
            if (putBack.InHoleAtBreak != null && putBack.InHoleAtBreak.Count > 0)
                head.Add(new KeyValuePair<string, string>("ih", PackPlaces(putBack.InHoleAtBreak)));
            return RecordCodec.Encode(head);
        }

        /// <summary>
        /// Flattens up to 8 positions into one x,y,z,x,y,z float list.
        /// </summary>
        private static string PackPlaces(IList<Vec3> places) =>
            RecordCodec.FormatFloats(places.Take(MostInHole).SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray());

        /// <summary>
        /// Counts the comma-separated parts first and gives up unless they form whole triples. For
        /// example, six parts give two positions, while seven give none. An unparsable value also
        /// yields an empty list, and at most 8 positions are read.
        /// </summary>
        private static List<Vec3> UnpackPlaces(string? text)
        {
            var result = new List<Vec3>();
            if (string.IsNullOrEmpty(text)) return result;
            int parts = text!.Split(',').Length;
            if (parts % 3 != 0) return result;
            float[]? values = RecordCodec.ParseFloats(text, parts);
            if (values == null) return result;
            for (int i = 0; i + 2 < values.Length && result.Count < MostInHole; i += 3)
                result.Add(new Vec3(values[i], values[i + 1], values[i + 2]));
            return result;
        }

        /// <summary>
        /// A list already within the cap is returned as the same instance. A longer one is copied
        /// down to 8, and null gives a fresh empty list.
        /// </summary>
        private static List<Vec3> Capped(List<Vec3>? places) =>
            places == null ? new List<Vec3>() : (places.Count > MostInHole ? places.Take(MostInHole).ToList() : places);

        /// <summary>
        /// Row keys that are not non-negative integers are dropped, and the rest are sorted by key
        /// so the packed order comes back regardless of decode order. Rows whose record does not
        /// decode are skipped. Missing or non-finite claim and state times become 0.
        /// </summary>
        public static List<PutBackRecord> Unpack(string? text)
        {
            var result = new List<PutBackRecord>();
            if (string.IsNullOrEmpty(text)) return result;
            var rows = new List<KeyValuePair<int, string>>();
            foreach (var entry in RecordCodec.Decode(text))
            {
                int n = RecordCodec.ParseInt(entry.Key, -1);
                if (n >= 0) rows.Add(new KeyValuePair<int, string>(n, entry.Value));
            }
            foreach (var row in rows.OrderBy(r => r.Key))
            {
                if (result.Count >= 500) break;
                var fields = RecordCodec.Decode(row.Value);
                PutBackRecord? putBack = PutBackRecord.Decode(RecordCodec.Get(fields, "r"));
                if (putBack == null) continue;
                putBack.ClaimBy = RecordCodec.Get(fields, "cb");
                putBack.ClaimAt = RecordCodec.TryParseFinite(RecordCodec.Get(fields, "ca"), out double claimAt) ? claimAt : 0.0;
                putBack.WaitsFor = RecordCodec.Get(fields, "nd");
                putBack.StateAt = RecordCodec.TryParseFinite(RecordCodec.Get(fields, "sa"), out double stateAt) ? stateAt : 0.0;
                putBack.InHoleAtBreak = UnpackPlaces(RecordCodec.Get(fields, "ih"));
                result.Add(putBack);
            }
            return result;
        }

        /// <summary>
        /// A record matches on the exact prefab and a position within 0.05 units; the first match
        /// wins.
        /// </summary>
        public static int IndexOf(IList<PutBackRecord> list, string prefab, Vec3 position)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].Prefab == prefab && Vec3.Distance(list[i].Position, position) <= 0.05f) return i;
            return -1;
        }

        /// <summary>
        /// An empty prefab is refused. A piece already listed is reopened only when it was Back,
        /// and an open or skipped duplicate returns false. On reopening, a break within 300 s of
        /// the put-back, compared by absolute difference, marks a failure; otherwise failures
        /// reset. For example, put back at 1000 and broken at 1200 counts as failed, while broken
        /// at 1400 resets.
        /// </summary>
        public static bool Add(List<PutBackRecord>? list, PutBackRecord? broken, double now)
        {
            if (list == null || broken == null || broken.Prefab.Length == 0) return false;
            int index = IndexOf(list, broken.Prefab, broken.Position);
            if (index >= 0)
            {
                PutBackRecord again = list[index];
                if (again.State != PutBackState.Back) return false;
                bool quicklyAgain = Math.Abs(now - again.StateAt) <= FallsAgainSeconds;
                again.State = PutBackState.Down;
                again.ClaimBy = "";
                again.ClaimAt = 0.0;
                again.StateAt = now;
                again.InHoleAtBreak = Capped(broken.InHoleAtBreak);
                if (quicklyAgain) again.MarkFailed(); else again.Failures = 0;
                return true;
            }
            // At the 500 cap the first Back record found is dropped to make room.
            if (list.Count >= 500)
            {
                int boxIndex = list.FindIndex(p => p.State == PutBackState.Back);
                if (boxIndex < 0) return false;       // keep the pieces we still owe
                list.RemoveAt(boxIndex);
            }
            // Claim, failure and time fields are reset so whatever the caller left on the record
            // does not carry over.
            broken.State = PutBackState.Down;
            broken.Failures = 0;
            broken.ClaimBy = "";
            broken.ClaimAt = 0.0;
            broken.StateAt = now;
            broken.InHoleAtBreak = Capped(broken.InHoleAtBreak);
            list.Add(broken);
            return true;
        }

        /// <summary>
        /// Treats list and boxes as parallel, ignoring entries past the shorter one, and orders
        /// open pieces by the bottom of their box, then by index. When who is given, pieces held by
        /// another live claim are skipped as answers but still count as supports. The first
        /// candidate that DependsOn no other open piece is returned, and -1 means every candidate
        /// leans on another.
        /// </summary>
        public static int Next(IList<PutBackRecord>? list, IList<PieceBox>? boxes, string who = "", double now = 0.0)
        {
            if (list == null || boxes == null) return -1;
            var open = new List<int>();
            for (int i = 0; i < list.Count && i < boxes.Count; i++)
                if (list[i] != null && list[i].Open) open.Add(i);
            foreach (int index in open.OrderBy(i => boxes[i].Min.Y).ThenBy(i => i))
            {
                if (!string.IsNullOrEmpty(who) && !Free(list[index], who, now)) continue;
                bool leaningOnAnother = false;
                foreach (int other in open)
                    if (other != index && OwnPieceRules.DependsOn(boxes[index], boxes[other])) { leaningOnAnother = true; break; }
                if (!leaningOnAnother) return index;
            }
            return -1;
        }

        /// <summary>
        /// A piece is free when unclaimed, already held by who, or when its claim time differs from
        /// now by more than ClaimSeconds in either direction.
        /// </summary>
        public static bool Free(PutBackRecord putBack, string who, double now) =>
            string.IsNullOrEmpty(putBack.ClaimBy) || putBack.ClaimBy == who ||
            Math.Abs(now - putBack.ClaimAt) > ClaimSeconds;

        /// <summary>
        /// A holder claiming again only refreshes the claim time.
        /// </summary>
        public static bool TryClaim(PutBackRecord? putBack, string? who, double now)
        {
            if (putBack == null || string.IsNullOrEmpty(who) || !Free(putBack, who!, now)) return false;
            putBack.ClaimBy = who;
            putBack.ClaimAt = now;
            return true;
        }

        public static void Release(PutBackRecord? putBack, string? who)
        {
            if (putBack == null || putBack.ClaimBy != who) return;
            putBack.ClaimBy = "";
            putBack.ClaimAt = 0.0;
        }

        /// <summary>
        /// Returns true only when the record actually changed. An unknown piece or a refused step
        /// leaves the record untouched.
        /// </summary>
        public static bool Apply(List<PutBackRecord>? list, HouseBackReport? report, double now)
        {
            if (list == null || report == null || string.IsNullOrEmpty(report.Prefab)) return false;
            int index = IndexOf(list, report.Prefab, report.Position);
            if (index < 0) return false;
            PutBackRecord putBack = list[index];
            string who = report.Who ?? "";
            switch (report.Result)
            {
                // A successful claim also clears any waits-for note left on the piece.
                case HouseBackResult.Claim:
                    if (!putBack.Open || !TryClaim(putBack, who, now)) return false;
                    putBack.WaitsFor = "";
                    return true;
                // Any worker can report a piece back, with no claim check; this clears the claim
                // and note and stamps the state time.
                case HouseBackResult.Back:
                    if (!putBack.Open) return false;
                    putBack.State = PutBackState.Back;
                    putBack.StateAt = now;
                    putBack.ClaimBy = "";
                    putBack.ClaimAt = 0.0;
                    putBack.WaitsFor = "";
                    return true;
                // A failure counts only from the holder or when the claim is free, and it releases
                // the piece.
                case HouseBackResult.Failed:
                    if (!putBack.Open || !Free(putBack, who, now)) return false;
                    putBack.MarkFailed();
                    putBack.ClaimBy = "";
                    putBack.ClaimAt = 0.0;
                    return true;
                // The text is cut to WaitsForMost before the comparison, so resending the same
                // long note is seen as no change.
                case HouseBackResult.Needs:
                    string waits = report.Text ?? "";
                    if (waits.Length > WaitsForMost) waits = waits.Substring(0, WaitsForMost);
                    if (!putBack.Open || !Free(putBack, who, now) || putBack.WaitsFor == waits) return false;
                    putBack.WaitsFor = waits;
                    return true;
                // An empty name cannot release, even a piece that is unclaimed.
                case HouseBackResult.Release:
                    if (who.Length == 0 || putBack.ClaimBy != who) return false;
                    Release(putBack, who);
                    return true;
                // Marks the piece Skipped, which Summary counts as given up and SpillSpots still
                // includes.
                case HouseBackResult.Unknown:
                    if (!putBack.Open) return false;
                    putBack.State = PutBackState.Skipped;
                    putBack.ClaimBy = "";
                    putBack.ClaimAt = 0.0;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Counts open records in left and Skipped ones in gaveUp; null records and a null list
        /// count as nothing.
        /// </summary>
        public static void Summary(IList<PutBackRecord>? list, out int left, out int gaveUp)
        {
            left = 0;
            gaveUp = 0;
            if (list == null) return;
            foreach (PutBackRecord putBack in list)
            {
                if (putBack == null) continue;
                if (putBack.Open) left++;
                else if (putBack.State == PutBackState.Skipped) gaveUp++;
            }
        }

        /// <summary>
        /// Returns the first open record that carries a waits-for note, or null.
        /// </summary>
        public static PutBackRecord? WaitingFor(IList<PutBackRecord>? list) =>
            list?.FirstOrDefault(p => p != null && p.Open && !string.IsNullOrEmpty(p.WaitsFor));

        /// <summary>
        /// Removes only non-Back records whose state time is earlier than scanFrom, so breaks
        /// listed during the scan survive. Such a record goes when the scan shows the same prefab
        /// within 0.05 units or a fresh piece Fills its spot. It also goes when deepInHole accepts
        /// a fresh piece that was not already in the hole at break time. Returns how many were
        /// removed.
        /// </summary>
        public static int Close(List<PutBackRecord>? list, IList<HousePiece>? scanned,
            IList<HousePiece>? fresh, double scanFrom,
            Func<PutBackRecord, HousePiece, bool>? deepInHole = null)
        {
            if (list == null) return 0;
            scanned = scanned ?? new HousePiece[0];
            fresh = fresh ?? new HousePiece[0];
            return list.RemoveAll(p => p != null && p.State != PutBackState.Back && p.StateAt < scanFrom &&
                (scanned.Any(s => s.Prefab == p.Prefab && Vec3.Distance(s.Position, p.Position) <= 0.05f) ||
                 fresh.Any(s => HouseRecord.Fills(s, p.Position)) ||
                 (deepInHole != null && fresh.Any(s => !HouseBreakRules.StoodInHole(p, s.Position) && deepInHole(p, s)))));
        }

        /// <summary>
        /// Matches only within RecentlyListedSeconds after the drop; a clock earlier than the drop
        /// also gives -1. For example, dropped at 5 and checked at 14 searches the list, while at
        /// 15.5 it returns -1.
        /// </summary>
        public static int RecentlyDropped(IList<HousePiece>? dropped, float droppedAt, float now, HousePiece piece)
        {
            if (dropped == null || now - droppedAt > RecentlyListedSeconds || now < droppedAt) return -1;
            for (int i = 0; i < dropped.Count; i++) if (HouseRecord.Same(dropped[i], piece)) return i;
            return -1;
        }
    }

    public static class HouseRescans
    {
        public const float Quiet = 3f;
        /// <summary>
        /// An askedAt of NoAsk means no rescan is pending, since Due requires a non-negative time.
        /// </summary>
        public const float NoAsk = -1f;

        /// <summary>
        /// A request becomes due after Quiet seconds with no scan running. For example, asked at 10
        /// is due from 13 onward.
        /// </summary>
        public static bool Due(float askedAt, float now, bool scanning) =>
            !scanning && askedAt >= 0f && now - askedAt >= Quiet;

        public static bool Start(float askedAt, float now, bool scanning, bool runsHere) =>
            runsHere && Due(askedAt, now, scanning);

        /// <summary>
        /// Mended once no record is Down; Back and Skipped records do not hold it up, and a null
        /// list counts as mended.
        /// </summary>
        public static bool Mended(IList<PutBackRecord>? putBacks) =>
            putBacks == null || !putBacks.Any(p => p != null && p.State == PutBackState.Down);
    }
}
