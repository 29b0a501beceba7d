/*
 * The preview run itself, the part of PreviewCommand that Run starts: it puts the design up, lets
 * its support settle, takes the pictures, writes the files and takes it down again.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal sealed partial class PreviewCommand
    {
        /// <summary>
        /// The whole run: teleport the player, wait for the ground, place the pieces, let support
        /// settle, take pictures, write the files, then take the building down or keep it. The
        /// finally block restores the camera, the body, the weather and the time of day, even on an
        /// early yield break. 'earth' paints the trodden earth under its roofs before the pieces go
        /// up; 'creator' lays them as the player's.
        /// </summary>
        private static IEnumerator Preview(string name, BlueprintFile design, Vector3 origin, bool keep, bool earth, bool creator)
        {
            var started = Time.realtimeSinceStartup;
            var player = Player.m_localPlayer;
            var visual = player != null && VisualField != null ? VisualField.GetValue(player) as GameObject : null;
            var placed = s_placed;
            var loadShots = new List<KeyValuePair<string, string>>();
            var hidden = false;

            // God mode stays on after the run; nothing here switches it back off.
            if (player != null && !player.InGodMode())
            {
                player.SetGodMode(true);
            }

            try
            {
                // Reach out as far as the farthest piece, so the ground round the whole lot is waited for
                var plan = BlueprintPlan.PlaceAround(design, origin.V(), Turn.Q());
                // The reach is at least 4 m, plus 2 m past the farthest piece. For example, a
                // farthest piece 10 m out gives a reach of 12 m.
                var reach = 4f;
                foreach (var piece in plan)
                {
                    reach = Mathf.Max(reach, new Vector2(piece.Position.X - origin.x, piece.Position.Z - origin.z).magnitude + 2f);
                }

                // Where the player is sent: off to the east of it, on the ground
                var cameraSpot = origin + new Vector3(reach + 12f, 0f, 0f);
                // At this point origin.y is still 0, so the camera height comes from the ground
                // under cameraSpot itself.
                cameraSpot.y = ZoneSystem.instance.GetGroundHeight(cameraSpot) + 0.5f;

                // Teleport is tried up to 20 times, half a second apart, stopping once the player
                // is within 8 m. A failed attempt is not fatal; the readiness wait below decides.
                for (var tries = 0; player != null && Vector3.Distance(player.transform.position, cameraSpot) > 8f
                    && !player.TeleportTo(cameraSpot, Quaternion.LookRotation(Vector3.left), true) && tries < 20; tries++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }

                // At most 120 half-second polls, about a minute of real time.
                for (var waited = 0f; waited < 60f
                    && (player == null || player.IsTeleporting() || !Ready(origin, reach)); waited += 0.5f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }

                if (!Ready(origin, reach))
                {
                    BuildCommand.Print("vc_preview: done " + name + ": failed, the ground round (" + origin.x.ToString("0") + ", " + origin.z.ToString("0") + ") didn't load within a minute");
                    yield break;
                }

                // Stand the design on the ground beneath where it goes
                origin.y = ZoneSystem.instance.GetGroundHeight(origin);

                // What a bad run is taken down by
                s_origin = origin;
                s_radius = reach + 10f;

                // The plan is made again because origin.y has just changed; the first plan was
                // only for measuring reach.
                plan = BlueprintPlan.PlaceAround(design, origin.V(), Turn.Q());
                if (!SameWorld())
                {
                    BuildCommand.Print("vc_preview: done " + name + ": failed, the game left " + s_world);
                    yield break;
                }

                // Marked pieces from an earlier crashed or kept run are removed within the
                // takedown radius, so they don't mix with this build.
                var cleared = ClearLeftovers(origin, reach + 10f);
                // What grows or lies in the design's own footprint goes too, so no piece is laid
                // into a tree or a rock.
                var wild = ClearSite(SiteSurvey.SiteFootprint(BlueprintPlan.PlaceAround(design, Vector3.zero.V(), Quaternion.identity.Q()), origin, Turn),
                    origin, reach + 10f);
                if (earth)
                {
                    BuildCommand.Print("vc_preview: " + name + ": the earth under its roofs painted at " + ConstructionModule.PaintEarth(plan, origin, Turn) + " spots");
                }

                // Noon and clear weather, so the pictures don't change
                Console("env Clear");
                Console("tod 0.5");

                BuildCommand.Print("vc_preview: " + name + ": putting up " + plan.Count + " pieces round (" + origin.x.ToString("0") + ", " + origin.z.ToString("0") + ") (" + cleared + " left from before and " + wild + " in the way taken away)");

                // Indexed by the plan's Index. Pieces the game doesn't know stay null, and so do
                // pieces later destroyed. Measure counts non-null entries as standing.
                var byIndex = new GameObject[plan.Count];
                var unknown = new HashSet<string>();
                var skipped = 0;
                foreach (var piece in plan)
                {
                    var prefab = PiecePlacer.Prefab(piece.Prefab);
                    if (prefab == null)
                    {
                        unknown.Add(piece.Prefab);
                        skipped++;
                        continue;
                    }

                    var go = Lay(prefab, piece, creator && player != null ? player.GetPlayerID() : 0L);
                    byIndex[piece.Index] = go;
                    placed.Add(go);

                    // Yields once after every 150 pieces. For example, 400 pieces yield twice.
                    if (placed.Count % PlacedPerFrame == 0)
                    {
                        yield return null;
                    }
                }

                foreach (var missing in unknown)
                {
                    BuildCommand.Print("vc_preview: the game has no piece called " + missing);
                }

                // Wait for support to settle, so the colours and the numbers aren't a first reading
                var settle = new PreviewSettle();
                var began = Time.realtimeSinceStartup;
                var lastNote = began;
                while (!settle.Settled)
                {
                    yield return new WaitForSecondsRealtime(1f);
                    int standing;
                    float sum;
                    Measure(byIndex, out standing, out sum);
                    settle.Add(Time.realtimeSinceStartup - began, standing, sum);

                    if (Time.realtimeSinceStartup - lastNote >= 15f)
                    {
                        lastNote = Time.realtimeSinceStartup;
                        BuildCommand.Print("vc_preview: " + name + ": " + standing + " of " + plan.Count + " stand, support still settling");
                    }
                }

                int count;
                float sumAll;
                // The final count after settling. Pieces that collapsed are now null, since
                // Unity's destroyed objects compare equal to null.
                Measure(byIndex, out count, out sumAll);

                var box = BoxOf(byIndex, origin);
                var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
                var fov = cam != null ? cam.fieldOfView : 65f;
                // Falls back to 16:9 when the screen reports zero height, which avoids dividing by
                // zero.
                var aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;

                Vector3 min, max;
                Local(box, origin, out min, out max);
                var views = PreviewViews.For(min.V(), max.V(), fov, aspect);

                ShotCommand.KeepAtLeast(120);

                // The player's own body is hidden, so it isn't in the pictures
                if (visual != null)
                {
                    visual.SetActive(false);
                }

                // Every view, with a moment for the lighting to settle before each picture
                foreach (var view in views)
                {
                    CamCommand.LookFrom(origin + Turn * view.Eye.U(), origin + Turn * view.Look.U());
                    // Set after the first LookFrom, so the finally block turns the camera off only
                    // once it has been taken over.
                    hidden = true;
                    yield return new WaitForSecondsRealtime(1.2f);
                    loadShots.Add(new KeyValuePair<string, string>(view.Name, ShotCommand.Save("p-" + name + "-" + view.Name, false)));
                    yield return new WaitForSecondsRealtime(0.3f);
                }

                // Now the Hammer's support colours, set anew every frame while the picture is taken, in the
                // views asked for
                var standing_ = byIndex.Where(go => go != null).Select(go => go.GetComponent<WearNTear>()).Where(w => w != null).ToList();
                // Only views named in PreviewViews.LoadViews get a support-colour picture.
                foreach (var view in views.Where(v => Enumerable.Contains(PreviewViews.LoadViews, v.Name)))
                {
                    CamCommand.LookFrom(origin + Turn * view.Eye.U(), origin + Turn * view.Look.U());
                    // The colours are reapplied every frame because the Hammer's highlight doesn't
                    // last. This covers the same 1.2 s as the lighting wait.
                    for (var elapsed = 0f; elapsed < 1.2f; elapsed += Time.unscaledDeltaTime)
                    {
                        Highlight(standing_);
                        yield return null;
                    }
                    Highlight(standing_);
                    loadShots.Add(new KeyValuePair<string, string>("load-" + view.Name, ShotCommand.Save("p-" + name + "-load-" + view.Name, false)));

                    // A few frames more with the colours on
                    for (var taken = 0; taken < 3; taken++)
                    {
                        yield return null;
                        Highlight(standing_);
                    }
                }
                CamCommand.Off();
                hidden = false;

                // Each piece with its support, in the design's own axes
                var tsv = Path.Combine(Folder, name + "-load.tsv");
                WriteLoad(tsv, plan, byIndex, origin);

                var size = max - min;
                // Pieces that were placed but no longer stand. Unknown prefabs are subtracted so
                // they don't count as fallen.
                var fell = plan.Count - skipped - count;
                var laid = fell > 0 ? ", " + fell + " fell" : "";
                var unknowns = skipped > 0 ? ", " + skipped + " unknown to the game" : "";

                // The numbers, beside the pictures
                var quarter = System.Globalization.CultureInfo.InvariantCulture;
                var result = string.Format(quarter,
                    "name {0}\npieces {1}\nstanding {2}\nsize {3:0.#} {4:0.#} {5:0.#}\nat {6:0.#} {7:0.#}\nsettled {8}\nseconds {9:0}\nload {10}\n{11}",
                    name, plan.Count, count, size.x, size.y, size.z, origin.x, origin.z,
                    settle.GaveUp ? "no" : "yes", Time.realtimeSinceStartup - started, tsv,
                    string.Join("\n", loadShots.Where(s => s.Value != null).Select(s => "shot " + s.Key + " " + s.Value)));

                File.WriteAllText(Path.Combine(Folder, name + "-result.txt"), result + "\n");

                if (keep)
                {
                    // Only objects still alive are kept. 'clear' removes them later, even from a
                    // later session's list, as long as the objects exist.
                    s_kept.Add(placed.Where(go => go != null).ToList());
                }
                else if (SameWorld())
                {
                    TakeDown(placed, origin, reach + 10f);
                }

                placed.Clear();

                BuildCommand.Print(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "vc_preview: done {0}: {1} of {2} pieces stand{3}{4}; {5:0.#} x {6:0.#} x {7:0.#} m (wide, high, long); {8} pictures in {9:0} s; {10}",
                    name, count, plan.Count, laid + unknowns,
                    !settle.GaveUp ? "" : "; support still changing after two minutes",
                    size.x, size.y, size.z,
                    loadShots.Count(s => s.Value != null),
                    Time.realtimeSinceStartup - started,
                    !keep ? "taken down" : "left up (vc_preview clear takes it down)"));
            }
            finally
            {
                if (hidden)
                {
                    CamCommand.Off();
                }

                if (visual != null)
                {
                    visual.SetActive(true);
                }

                if (SameWorld())
                {
                    Console("resetenv");
                    Console("tod -1");
                }

                s_running = false;
            }
        }
    }
}
