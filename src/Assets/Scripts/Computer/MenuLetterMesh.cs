/*
 * Builds a unit-height mesh for one title letter by sweeping an octagonal cross-section along one
 * or more 2D stroke paths. Create picks the strokes for the character, Smooth turns control points
 * into Catmull-Rom curves, and Extrude appends side quads and end caps to a shared builder through
 * Tri and Quad. Create then recentres and rescales the result and recomputes its normals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Computer
{
    /// <summary>
    /// Procedural extruded letter meshes for the PALE HORSE title.
    /// </summary>
    public static class MenuLetterMesh
    {
        /// <summary>
        /// Every triangle gets its own three vertices, so normals come out faceted rather than
        /// smoothed.
        /// </summary>
        private struct MeshBuilder
        {
            public List<Vector3> vertices; public List<int> triangles;
        }

        public static Mesh Create(char character)
        {
            var b = new MeshBuilder { vertices = new(), triangles = new() };
            // Only the letters of PALE HORSE are drawn; any other character yields an empty mesh.
            switch (character)
            {
                case 'P': Stem(ref b); Bowl(ref b); break;
                // The leg starts near where the bowl meets the stem and runs to the bottom right.
                case 'R': Stem(ref b); Bowl(ref b); Extrude(new[] { new Vector2(-0.010f, .020f), new Vector2(.32f, -0.50f) }, false, ref b); break;
                case 'A': Extrude(new[] { new Vector2(-.32f, -.50f), new Vector2(0, .5f), new Vector2(.32f, -.50f) }, false, ref b); Extrude(new[] { new Vector2(-.2f, -.15f), new Vector2(.2f, -.15f) }, false, ref b); break;
                case 'L': Extrude(new[] { new Vector2(-.28f, .5f), new Vector2(-.28f, -.50f), new Vector2(.3f, -.50f) }, false, ref b); break;
                case 'E': Stem(ref b); Bar(.5f, .31f, ref b); Bar(0, .22f, ref b); Bar(-.5f, .31f, ref b); break;
                case 'H': Stem(ref b); Extrude(new[] { new Vector2(.29f, -.50f), new Vector2(.29f, .5f) }, false, ref b); Bar(0, .29f, ref b); break;
                case 'O':
                    var loop = new Vector2[40]; for (int i = 0; i < loop.Length; i++) { float a = i * Mathf.PI * 2 / loop.Length; loop[i] = new Vector2(Mathf.Cos(a) * .3f, Mathf.Sin(a) * .5f); }
                    Extrude(loop, true, ref b);
                    break;
                case 'S': Extrude(Smooth(new[] { new Vector2(.29f, .42f), new Vector2(.12f, .50f), new Vector2(-.15f, .48f), new Vector2(-.29f, .32f), new Vector2(-.23f, .12f), new Vector2(.13f, -.06f), new Vector2(.29f, -.25f), new Vector2(.23f, -.43f), new Vector2(.03f, -.50f), new Vector2(-.17f, -.48f), new Vector2(-.30f, -.40f) }), false, ref b); break;
            }
            var mesh = new Mesh { name = "PALE HORSE / extruded " + character };
            mesh.SetVertices(b.vertices); mesh.SetTriangles(b.triangles, 0); mesh.RecalculateBounds();
            // Dividing by the y size makes each letter one unit tall around its own centre; an
            // empty mesh falls back to 0.001 to avoid dividing by zero.
            var bounds = mesh.bounds; float scale = Mathf.Max(.001f, bounds.size.y);
            for (int i = 0; i < b.vertices.Count; i++) b.vertices[i] = (b.vertices[i] - bounds.center) / scale;
            mesh.SetVertices(b.vertices); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Samples Catmull-Rom segments at t = 0, 0.2, 0.4, 0.6 and 0.8, repeating the first and
        /// last points as end neighbours, then appends the last point: n points give 5(n-1)+1, so
        /// the 7-point bowl becomes 31.
        /// </summary>
        private static Vector2[] Smooth(Vector2[] points)
        {
            var result = new List<Vector2>();
            for (int i = 0; i < points.Length - 1; i++) for (int s = 0; s < 5; s++)
                {
                    float t = s / 5f; var p0 = points[Mathf.Max(0, i - 1)]; var p1 = points[i]; var p2 = points[i + 1]; var p3 = points[Mathf.Min(points.Length - 1, i + 2)];
                    result.Add(.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (-p0 + 3 * p1 - 3 * p2 + p3) * t * t * t));
                }
            result.Add(points[points.Length - 1]); return result.ToArray();
        }
        private static void Stem(ref MeshBuilder b) => Extrude(new[] { new Vector2(-.28f, -.50f), new Vector2(-.28f, .50f) }, false, ref b);
        private static void Bar(float y, float end, ref MeshBuilder b) => Extrude(new[] { new Vector2(-.28f, y), new Vector2(end, y) }, false, ref b);
        private static void Bowl(ref MeshBuilder b) => Extrude(Smooth(new[] { new Vector2(-.28f, .50f), new Vector2(.07f, .50f), new Vector2(.27f, .42f), new Vector2(.31f, .27f), new Vector2(.25f, .10f), new Vector2(.06f, .035f), new Vector2(-.28f, .035f) }), false, ref b);
        private static void Tri(Vector3 a, Vector3 c, Vector3 d, ref MeshBuilder b)
        {
            int i = b.vertices.Count; b.vertices.Add(a); b.vertices.Add(c); b.vertices.Add(d);
            b.triangles.Add(i); b.triangles.Add(i + 1); b.triangles.Add(i + 2);
        }
        private static void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, ref MeshBuilder u) { Tri(a, b, c, ref u); Tri(a, c, d, ref u); }
        private static void Extrude(Vector2[] path, bool closed, ref MeshBuilder b)
        {
            // The cross-section is a chamfered rectangle: x is the offset along the stroke normal
            // in the letter plane (0.134 wide), and y becomes depth in z (0.24 deep).
            var cross = new[] { new Vector2(-.044f, -.12f), new Vector2(.044f, -.12f), new Vector2(.067f, -.097f), new Vector2(.067f, .097f), new Vector2(.044f, .12f), new Vector2(-.044f, .12f), new Vector2(-.067f, .097f), new Vector2(-.067f, -.097f) };
            var rings = new Vector3[path.Length, 8];
            for (int i = 0; i < path.Length; i++)
            {
                // At open ends the missing neighbour yields a zero vector, which is replaced by
                // the other direction.
                Vector2 incoming = path[i] - path[i == 0 ? (closed ? path.Length - 1 : 0) : i - 1], outgoing = path[i == path.Length - 1 ? (closed ? 0 : i) : i + 1] - path[i];
                if (incoming.sqrMagnitude < 1e-6f) incoming = outgoing;
                if (outgoing.sqrMagnitude < 1e-6f) outgoing = incoming;
                incoming.Normalize(); outgoing.Normalize();
                Vector2 tangent = (incoming + outgoing).normalized, normal = new(-tangent.y, tangent.x), outgoingNormal = new(-outgoing.y, outgoing.x);
                // The miter widens corners so the stroke keeps its width on both segments: at the
                // L's right-angle corner, incoming (0,-1) and outgoing (1,0) give normal
                // (0.707,0.707), dot 0.707 and miter 1.414; sharper turns are capped at 2.2.
                float miter = Mathf.Min(2.2f, 1f / Mathf.Max(.2f, Vector2.Dot(normal, outgoingNormal)));
                for (int j = 0; j < 8; j++) { var point = path[i] + normal * (cross[j].x * miter); rings[i, j] = new Vector3(point.x, point.y, cross[j].y); }
            }
            int count = closed ? path.Length : path.Length - 1;
            // Closed paths add a final segment from the last ring back to the first.
            for (int i = 0; i < count; i++) for (int j = 0; j < 8; j++) Quad(rings[i, j], rings[i, (j + 1) % 8], rings[(i + 1) % path.Length, (j + 1) % 8], rings[(i + 1) % path.Length, j], ref b);
            // Open strokes get fan caps from the path point at z 0; the two ends use opposite
            // vertex orders because they face opposite ways.
            if (!closed) for (int j = 0; j < 8; j++) { Tri(new Vector3(path[0].x, path[0].y, 0), rings[0, (j + 1) % 8], rings[0, j], ref b); int last = path.Length - 1; Tri(new Vector3(path[last].x, path[last].y, 0), rings[last, j], rings[last, (j + 1) % 8], ref b); }
        }
    }
}
