/*
 * Draws short-lived glowing rune effects around storage nodes by rebuilding a camera-facing mesh
 * of dashes, diamond sparks and triangles each drawn frame. Cast spawns an unrotated, unscaled
 * object at a node's anchor point, so offsets from that point serve directly as mesh vertices.
 * One-shot spells are kept in Live, capped at eight, and expire after their duration or when their
 * node is destroyed; while running they brighten the node's renderers through an emission property
 * block. A single idle instance instead redraws orbiting wreaths, shards and beads around nearby
 * loaded nodes. All instances share one lazily created material.
 */
using System;
using System.Collections.Generic;
using RunicStorage.Assets;
using UnityEngine;
using UnityEngine.Rendering;

namespace RunicStorage
{
    internal sealed class Runes : MonoBehaviour
    {
        private static readonly Color Sea = new Color(0.26f, 0.8f, 1f);
        private static readonly Color Iris = new Color(0.63f, 0.34f, 1f);
        private static readonly Color Ice = new Color(0.72f, 0.96f, 1f);
        private static readonly int Glow = Shader.PropertyToID("_EmissionColor");
        private static Material material;
        private static Runes orbit;
        /// <summary>
        /// Running one-shot effects: their count enforces the cap in Cast, and OtherPulse scans
        /// them so overlapping effects share a node's glow. The idle instance is never added.
        /// </summary>
        private static readonly HashSet<Runes> Live = new HashSet<Runes>();
        /// <summary>
        /// While unset, effects are allowed, since only an explicit false blocks Cast and the orbit
        /// drawing.
        /// </summary>
        internal static Func<bool> Enabled;
        /// <summary>
        /// Rebuilt and uploaded to mesh on every drawn frame; capacities are preallocated to limit
        /// regrowth.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>(1400);
        private readonly List<int> indices = new List<int>(2100);
        private readonly List<Color> colors = new List<Color>(1400);
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private Mesh mesh;
        private Renderer[] surfaces;
        /// <summary>
        /// True only for the idle orbit instance, which never expires on its own and redraws on a
        /// 0.04 s throttle.
        /// </summary>
        private bool ambient;
        private float refresh;
        private Vector3 delta, look, right, up;
        private float start, duration;
        private Spell spell;
        private Color tint;
        /// <summary>
        /// Whether this effect last wrote a nonzero glow to the node's renderers.
        /// </summary>
        private bool lit;
        private RunicNode target;

        private static Vector3 Focus(RunicNode node)
        {
            // A fixed local anchor per node kind, transformed to world space so it follows the
            // node's position and rotation.
            return node.transform.TransformPoint(node.Kind == NodeKind.Core ? new Vector3(0f, 1.19f, 0f)
                : node.Kind == NodeKind.Terminal ? new Vector3(0f, 1.068f, -0.108f) : new Vector3(0f, 0.94f, 0f));
        }

        internal static void Cast(Spell spell, RunicNode node, RunicNode from = null, bool idle = false)
        {
            // Only one idle instance exists at a time; further idle requests are ignored while it
            // is alive.
            if (idle && orbit) return;
            // Skips when the node is gone, effects are disabled, or there is no graphics device.
            if (!node || Enabled?.Invoke() == false || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }
            GameObject go = null;
            try
            {
                // Cap on concurrent one-shot effects; because this check comes first, it also
                // refuses a new idle instance while eight are running.
                if (Live.Count >= 8) return;
                if (!material)
                {
                    // Prefers Sprites/Default, then UI/Default. The scan below searches loaded
                    // shaders when neither is found by name, keeping a UI/Default match unless
                    // Sprites/Default turns up; with no shader, nothing is drawn.
                    Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                    if (!shader)
                    {
                        foreach (Shader candidate in Resources.FindObjectsOfTypeAll<Shader>())
                        {
                            if (!candidate || !candidate.isSupported) continue;
                            if (candidate.name == "Sprites/Default") { shader = candidate; break; }
                            if (candidate.name == "UI/Default") shader = candidate;
                        }
                    }
                    if (!shader) return;
                    // DontUnloadUnusedAsset keeps the shared material alive across unused-asset
                    // unloads, since every instance reuses it.
                    material = new Material(shader)
                    {
                        name = "RS_ElderMarks",
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                }
                go = new GameObject("RS_Runes");
                go.transform.position = Focus(node);
                var fx = go.AddComponent<Runes>();
                fx.target = node;
                fx.spell = spell;
                fx.start = Time.time;
                // Offset from this node back to the source node; only Link uses it, and it is zero
                // when no source is given.
                fx.delta = from ? Focus(from) - go.transform.position : Vector3.zero;
                // Link lasts longer with distance: 0.65 + d/26 s, clamped to 0.7–1.9 s, so d = 10
                // gives about 1.03 s and d = 40 hits the 1.9 cap. Upgrade lasts 1.65 s and every
                // other spell 0.85 s.
                fx.duration = spell == Spell.Upgrade ? 1.65f
                    : spell == Spell.Link ? Mathf.Clamp(0.65f + fx.delta.magnitude / 26f, 0.7f, 1.9f) : 0.85f;
                fx.tint = node.Kind == NodeKind.Terminal ? Iris : Sea;
                // Captured once at cast time; only renderers active then are glowed.
                fx.surfaces = node.GetComponentsInChildren<MeshRenderer>(false);
                fx.mesh = new Mesh { name = "RS_FleetingSigns" };
                fx.mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = fx.mesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // The idle instance is kept out of Live, so it doesn't count toward the cap.
                if (idle) { orbit = fx; fx.ambient = true; }
                else Live.Add(fx);
            }
            catch (Exception ex)
            {
                // Removes a half-built object so a failed cast leaves nothing behind.
                if (go) Destroy(go);
                Debug.LogWarning("[RunicStorage] Visual effect skipped. " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            // Resets the node's glow only if this effect lit it and no other running effect on the
            // same node is still lit, so an overlapping pulse keeps its glow.
            if (lit && !OtherPulse()) Illuminate(0f);
            // The mesh belongs to this instance alone, so it is destroyed with it.
            if (mesh) Destroy(mesh);
        }

        private bool OtherPulse()
        {
            foreach (Runes other in Live) if (other != this && other.target == target && other.lit) return true;
            return false;
        }

        private void Illuminate(float energy)
        {
            // Energy at or below 0.001 counts as unlit; energy 0 writes plain white emission back.
            lit = energy > 0.001f;
            foreach (Renderer surface in surfaces)
            {
                if (!surface) continue;
                // The block is read first so other per-renderer overrides survive and only the
                // emission color changes. Energy 0.85 writes about (1.70, 1.89, 2.53), leaning
                // toward blue.
                surface.GetPropertyBlock(block);
                block.SetColor(Glow, new Color(1f + 0.82f * energy, 1f + 1.05f * energy, 1f + 1.8f * energy, 1f));
                surface.SetPropertyBlock(block);
            }
        }

        private void LateUpdate()
        {
            float progress = (Time.time - start) / duration;
            // && binds before ||: one-shot effects end when progress reaches 1 or their node is
            // destroyed, and any instance ends once its mesh is gone.
            if (!ambient && (progress >= 1f || !target) || !mesh)
            {
                Destroy(gameObject);
                return;
            }
            // Between throttled redraws the ambient mesh keeps its last geometry.
            if (ambient && Time.time < refresh) return;
            Camera camera = Utils.GetMainCamera();
            if (!camera) return;
            Transform c = camera.transform;
            // Camera axes are cached for this frame; Dash, Spark and the shard culling use them to
            // face the camera.
            right = c.right;
            up = c.up;
            look = c.forward;
            vertices.Clear();
            indices.Clear();
            colors.Clear();
            if (ambient)
            {
                refresh = Time.time + 0.04f;
                DrawOrbits(c.position);
                Upload();
                return;
            }
            float peak = spell == Spell.Deposit ? 0.69f : spell == Spell.Link ? 0.77f : 0.32f;
            // Glow rises linearly to 1 at the peak and falls to zero 1/4.5 ≈ 0.22 of progress away
            // from it; e.g. Deposit at progress 0.8 gives 1 − 0.11 × 4.5 = 0.505, so energy about
            // 0.43.
            float pulse = Mathf.Clamp01(1f - Mathf.Abs(progress - peak) * 4.5f);
            // Past the pulse, a lit effect with no other lit effect on the node writes zero once.
            // If another effect still lights the node, only the flag is dropped, so that glow is
            // not overwritten.
            if (pulse > 0f || (lit && !OtherPulse()))
                Illuminate(pulse * (spell == Spell.Upgrade ? 0.68f : 0.85f));
            else lit = false;
            // Upgrade and Link have their own drawings; every other spell, Deposit and Wake
            // included, uses Gather.
            if (spell == Spell.Upgrade) Ascend(progress);
            else if (spell == Spell.Link) Link(progress);
            else Gather(progress);
            Upload();
        }

        private void DrawOrbits(Vector3 eye)
        {
            // Leaves the mesh empty when effects are disabled or Friends.Duo.Ambient is false.
            if (Enabled?.Invoke() == false || !Friends.Duo.Ambient) return;
            int placed = 0;
            foreach (RunicNode node in RunicNode.Loaded)
            {
                if (!node || !node.Valid) continue;
                Vector3 center = Focus(node);
                Vector3 toNode = center - eye;
                float sqr = toNode.sqrMagnitude;
                // Only nodes within 10 units (squared distance 100) and in front of the camera are
                // drawn.
                if (sqr > 100f || Vector3.Dot(toNode, look) < 0f) continue;
                // Per-node phase offset, so neighboring nodes don't animate in lockstep.
                float phase = (node.GetInstanceID() % 127) * 0.24f;
                // Full strength within √45 ≈ 6.7 units, fading to 0 at 10; squared distance 72.5
                // gives 0.5.
                float fade = Mathf.Clamp01((100f - sqr) / 55f);
                // The node's anchor relative to this object, which is the mesh's local origin.
                Vector3 anchor = center - transform.position;
                bool terminal = node.Kind == NodeKind.Terminal;
                bool core = node.Kind == NodeKind.Core;
                float radius = core ? 0.43f : 0.376f;
                float time = Time.time * 0.72f + phase;
                // Terminals get only tilted beads. Other nodes also get a bobbing wreath and,
                // nearer than √58 ≈ 7.6 units, shards that reach full strength at squared distance
                // 34.
                if (!terminal)
                {
                    anchor.y += 0.016f * Mathf.Sin(Time.time * 1.61f - Mathf.PI * 0.5f);
                    Wreath(anchor, radius, time, fade, core, node.transform.right);
                    if (sqr < 58f)
                        Splinters(anchor, time, fade * Mathf.Clamp01((58f - sqr) / 24f), core);
                }
                // Terminal beads ride an ellipse that turns with the node and leans back 31°.
                Quaternion lean = terminal ? node.transform.rotation * Quaternion.Euler(-31f, 0f, 0f) : Quaternion.identity;
                for (int s = 0, beads = terminal ? 4 : 8; s < beads; s++)
                {
                    float along = time * (1f + 0.075f * s) + s * 2.4f;
                    // Each bead climbs through a repeating 0–1 cycle, staggered per bead; its
                    // alpha, sin(π·cycle), fades it in and out.
                    float cycle = Mathf.Repeat(Time.time * 0.28f + phase + s * 0.38196f, 1f);
                    Vector3 p = terminal
                        ? anchor + lean * new Vector3(0.28f * Mathf.Cos(along), 0.015f + 0.18f * cycle, 0.19f * Mathf.Sin(along))
                        : anchor + Radial(along) * (radius * (0.72f + 0.19f * Mathf.Sin(s + time))) + Vector3.up * ((cycle - 0.5f) * (core ? 1.12f : 0.82f));
                    Color hue = s % 3 == 0 ? Iris : s % 2 == 0 ? Ice : Sea;
                    Spark(p, 0.009f + 0.012f * cycle, Ink(hue, fade * Mathf.Sin(Mathf.PI * cycle) * 0.84f));
                }
                // Counts only drawn nodes, at most 48 per redraw.
                if (++placed == 48) break;
            }
        }

        private void Wreath(Vector3 center, float radius, float phase, float fade, bool core, Vector3 side)
        {
            // A ring of 36 segments starts at phase, so the whole ring turns as phase grows. Each
            // segment is three stacked dashes: a faint wide halo, a middle stroke and a bright
            // thin core.
            const int steps = 36;
            float tilt = core ? 0.034f : 0.055f;
            Vector3 Point(float angle) => center + Radial(angle) * radius + Vector3.up * (Mathf.Sin(angle + phase * 0.52f) * tilt);
            // For non-core nodes, dims the ring where it runs across the node's right axis: |dot|
            // at or below 0.15 gives 0.05, rising to full strength from about 0.47.
            float Window(float angle)
            {
                if (core) return 0.94f;
                float pole = Mathf.Abs(Vector3.Dot(side, Radial(angle)));
                return Mathf.SmoothStep(0.05f, 1f, Mathf.Clamp01((pole - 0.15f) * 3.1f));
            }
            Vector3 a = Point(phase);
            for (int i = 1; i <= steps; i++)
            {
                float angle = phase + Mathf.PI * 2f * i / steps;
                Vector3 b = Point(angle);
                // Two bright lobes travel around the ring; away from them, non-core rings keep at
                // least 18% through sweep.
                float weave = 0.5f + 0.5f * Mathf.Cos(2f * angle - 3f * phase);
                float sweep = core ? 1f : 0.18f + 0.82f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((weave - 0.07f) * 3.1f));
                // Window is sampled at the segment's midpoint, half a step back from angle.
                float alpha = (0.4f + 0.53f * weave) * fade * sweep * Window(angle - Mathf.PI / steps);
                Color hue = Color.Lerp(Iris, Sea, weave);
                Dash(a, b, 0.032f, Ink(hue, alpha * 0.11f));
                Dash(a, b, 0.010f, Ink(hue, alpha * 0.46f));
                Dash(a, b, 0.0039f, Ink(Color.Lerp(hue, Ice, 0.43f), alpha));
                a = b;
            }
            Spark(Point(phase), 0.023f, Ink(Ice, 0.91f * fade * Window(phase)));
            Spark(Point(phase + Mathf.PI), 0.020f, Ink(Iris, 0.90f * fade * Window(phase + Mathf.PI)));
        }

        private void Splinters(Vector3 center, float phase, float fade, bool core)
        {
            // Alternate shards orbit in opposite directions, above and below the rim. Each is a
            // double pyramid joining tip and tail to three side points, followed by a four-dash
            // fading trail.
            int count = core ? 3 : 5;
            for (int i = 0; i < count; i++)
            {
                float side = i % 2 == 0 ? 1f : -1f;
                float angle = side * phase * (0.47f + i * 0.055f) + i * 2.39f;
                float wander = (core ? 0.304f : 0.321f) + 0.014f * Mathf.Sin(angle * 3f + i);
                Vector3 radial = Radial(angle), tangent = Radial(angle + Mathf.PI * 0.5f);
                float rise = side * (0.124f + 0.063f * Mathf.Sin(angle * 2.1f + i));
                Vector3 origin = center + radial * wander + Vector3.up * rise;
                float scale = (core ? 0.054f : 0.046f) * (1f - 0.085f * i);
                Vector3 axis = (Vector3.up + tangent * (0.4f * Mathf.Cos(angle * 2f)) + radial * 0.26f) * scale;
                Vector3 tip = origin + axis * 1.08f, tail = origin - axis * 0.82f;
                Vector3 across = origin + radial * scale * 0.48f;
                Vector3 upper = origin + tangent * scale * 0.58f - radial * scale * 0.22f;
                Vector3 lower = origin - tangent * scale * 0.44f - radial * scale * 0.33f;
                Color fragment = side > 0f ? Iris : Sea;
                Color deep = new Color(0.09f, 0.12f, 0.35f);
                void Face(Vector3 x, Vector3 y, Color tint)
                {
                    // Keep only the camera-facing half: no unlit interior crosses the stroke.
                    if (Vector3.Dot(Vector3.Cross(y - tip, x - tip), look) <= 0f)
                        Triangle(tip, y, x, Ink(tint, fade));
                    // The tail-side triangle uses the opposite winding and a darker blend toward
                    // deep.
                    if (Vector3.Dot(Vector3.Cross(x - tail, y - tail), look) <= 0f)
                        Triangle(tail, x, y, Ink(Color.Lerp(deep, tint, 0.27f), fade));
                }
                Color wedge = Color.Lerp(fragment, Ice, 0.29f + 0.19f * Mathf.Sin(phase + i));
                Face(across, upper, wedge);
                Face(upper, lower, Color.Lerp(fragment, deep, 0.58f));
                Face(lower, across, fragment);
                Spark(tip, scale * 0.22f, Ink(Ice, 0.82f * fade));
                Vector3 trailing = tail;
                for (int t = 1; t <= 4; t++)
                {
                    Vector3 p = center + Radial(angle - side * t * 0.09f) * wander
                        + Vector3.up * (rise - scale * 0.82f + side * 0.012f * t);
                    // Trail width shrinks from 0.0039 to 0.0021 and alpha steps from 0.42 to 0.105
                    // times fade.
                    Dash(trailing, p, 0.0045f - t * 0.0006f, Ink(fragment, fade * (5 - t) * 0.105f));
                    trailing = p;
                }
            }
        }

        private void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color)
        {
            // Indices start at the current vertex count, so each primitive appends to the shared
            // lists without disturbing earlier ones.
            int first = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c);
            colors.Add(color); colors.Add(color); colors.Add(color);
            indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
        }

        private void Upload()
        {
            mesh.Clear();
            // An empty frame leaves the mesh cleared, so nothing is drawn.
            if (vertices.Count == 0) return;
            // Passing true recalculates bounds, so culling follows the moving geometry.
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(indices, 0, true);
        }

        private static Color Ink(Color color, float alpha)
        {
            // Alpha is clamped to 0–1, so callers may pass boosted values such as Ascend's late
            // spark alpha.
            color.a = Mathf.Clamp01(alpha); return color;
        }

        /// <summary>
        /// Unit vector in the horizontal XZ plane at angle a, in radians.
        /// </summary>
        private static Vector3 Radial(float a) => new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));

        private static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep 3t² − 2t³ on clamped t: 0 and 1 at the ends, 0.5 at the middle, and flat
            // at both ends.
            return t * t * (3f - 2f * t);
        }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        {
            int first = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            for (int i = 0; i < 4; i++) colors.Add(color);
            indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
            // Two triangles fan from the first corner, so corners must be given in order around
            // the quad.
            indices.Add(first); indices.Add(first + 2); indices.Add(first + 3);
        }

        private void Dash(Vector3 a, Vector3 b, float width, Color color)
        {
            // The offset is perpendicular to both the segment and the view, so the strip faces the
            // camera with a total width of 2 × width. A zero-length segment, or one along the
            // view, gives a zero offset and an invisible quad.
            Vector3 side = Vector3.Cross(b - a, look).normalized * width;
            Quad(a + side, b + side, b - side, a - side, color);
        }

        private void Spark(Vector3 p, float s, Color color)
        {
            void Diamond(float size, Color c)
            {
                Vector3 x = right * (size * 0.51f);
                Quad(p + up * size, p + x, p - up * size, p - x, c);
            }
            // A halo 2.7 times larger at 14% of the alpha, then the core diamond; both are built
            // from the camera axes.
            Diamond(s * 2.7f, Ink(color, color.a * 0.14f));
            Diamond(s, color);
        }

        private void Mark(Vector3 p, Vector3 x, Vector3 y, float width, Color color)
        {
            // Four strokes: two from the top point down to the sides, then two crossing legs
            // reaching 1.48 × y below the center.
            Dash(p + y, p + x, width, color);
            Dash(p + y, p - x, width, color);
            Dash(p + x, p - x * 0.72f - y * 1.48f, width, color);
            Dash(p - x, p + x * 0.72f - y * 1.48f, width, color);
        }

        private void Ascend(float t)
        {
            float pulse = Mathf.Sin(Mathf.PI * t);
            float fly = Ease(t);
            // Departure starts at t = 0.53 and completes near t = 0.98. Marks fade as it grows and
            // are skipped once it passes 0.99, while the sparks fly outward in step with it.
            float depart = Ease((t - 0.53f) * 2.2f);
            // The ring rises from 0.77 below the anchor to 0.80 above it.
            Vector3 from = Vector3.up * (-0.77f + fly * 1.57f);
            for (int i = 0; i < 12; i++)
            {
                float ring = i * Mathf.PI / 6f + t * 0.85f;
                Vector3 radial = Radial(ring), tangent = Radial(ring + Mathf.PI * 0.5f);
                Vector3 p = from + radial * (0.65f + pulse * 0.16f);
                Color mark = i % 3 == 0 ? Iris : tint;
                if (depart < 0.99f)
                {
                    Mark(p, tangent * 0.077f, Vector3.up * 0.116f, 0.009f, Ink(mark, pulse * (1f - depart)));
                    Vector3 below = p - Vector3.up * 0.22f;
                    Dash(below - tangent * 0.18f, below + tangent * 0.18f, 0.008f, Ink(mark, pulse * 0.66f * (1f - depart)));
                }
                for (int n = 0; n < 3; n++)
                {
                    Vector3 sparkDrift = tangent * Mathf.Sin(i * 13 + n * 5) * 0.49f + radial * (0.24f + 0.19f * n) + Vector3.up * (0.21f + 0.43f * n);
                    Spark(p + sparkDrift * depart, 0.014f + 0.019f * depart, Ink(mark, pulse * (0.22f + depart * 2f)));
                }
            }
        }

        private void Link(float t)
        {
            Vector3 Path(float x)
            {
                float eased = Ease(x);
                // Path(0) is the source offset and Path(1) is the anchor, arching upward by
                // min(2.5, 0.5 + 0.09·d); d = 10 gives 1.4.
                return delta * (1f - eased) + Vector3.up * (Mathf.Sin(Mathf.PI * eased) * Mathf.Min(2.5f, 0.5f + delta.magnitude * 0.09f));
            }
            // Travel runs past 1, so the head reaches the target near t ≈ 0.735. After that, Ease
            // clamps and the trail bunches at the node.
            float travel = t * 1.36f;
            // Fades in over the first ninth of the duration and out over the last fifth.
            float visible = Mathf.Clamp01(Mathf.Min(t * 9f, (1f - t) * 5f));
            for (int tick = 0; tick < 26; tick++)
            {
                float along = travel - tick * 0.012f;
                // 26 ticks trail the head 0.012 apart, dimming linearly toward the tail.
                float fade = visible * (1f - tick / 27f);
                Vector3 p = Path(along);
                Vector3 tail = Path(along - 0.012f);
                Dash(p, tail, 0.055f, Ink(tint, fade * 0.19f));
                Dash(p, tail, 0.014f, Ink(tint, fade));
                Vector3 jitter = Radial(tick * 2.37f + t * 4f) * (0.024f + tick * 0.006f) + Vector3.up * Mathf.Sin(tick * 3.1f + t * 6f) * 0.12f;
                Spark(p + jitter, 0.032f, Ink(tick % 4 == 0 ? Iris : tint, fade));
            }
            Spark(Path(travel), 0.096f, Ink(Color.white, visible));
        }

        private void Gather(float t)
        {
            float pulse = Mathf.Sin(Mathf.PI * t);
            // Deposit runs formation from 1 to 0, so its sparks converge into the node; other
            // spells spread outward.
            float formation = spell == Spell.Deposit ? 1f - Ease(t) : Ease(t);
            // Wake keeps a ring of radius 0.38 to 0.63; other gather spells grow from 0.05 to
            // 0.92.
            float radius = spell == Spell.Wake ? 0.38f + 0.25f * formation : 0.05f + 0.87f * formation;
            for (int i = 0; i < 18; i++)
            {
                Vector3 p = Radial(i * 2.4f + formation * 1.9f) * radius * (0.75f + 0.23f * Mathf.Sin(i * 4.25f))
                    + Vector3.up * (Mathf.Cos(i * 2.68f) * formation * 0.6f + t * 0.17f);
                Color mark = i % 4 == 0 ? Iris : tint;
                Spark(p, 0.024f + 0.022f * pulse, Ink(mark, pulse));
                // Sparks 0, 6 and 12 also get a camera-facing rune mark.
                if (i % 6 == 0) Mark(p, right * 0.044f, up * 0.065f, 0.005f, Ink(mark, pulse * 0.81f));
            }
        }
    }
}
