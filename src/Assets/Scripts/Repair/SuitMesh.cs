/*
 * Generates a faceted mesh from elliptical rings stacked along Y: each adjacent ring pair becomes
 * a band of quads, the end rings are closed with flat caps, and normals and bounds are recomputed
 * at the end. Each face gets its own vertices, so normals stay flat per face.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// Builds a closed solid of revolution from elliptical rings whose radius
    /// and centre may change from ring to ring.
    /// </summary>
    public static class SuitMesh
    {
        public readonly struct Ring
        {
            public readonly float y, rx, rz, cx, cz;
            public Ring(float y, float rx, float rz, float cx = 0, float cz = 0) { this.y = y; this.rx = rx; this.rz = rz; this.cx = cx; this.cz = cz; }
        }
        public static Mesh Lathe(string name, int sides, params Ring[] rings)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            Vector3 Point(Ring ring, int side)
            {
                // side % sides wraps side = sides back to 0, closing the ring; the half-step
                // offset keeps vertices off the X and Z axes.
                float angle = side % sides * Mathf.PI * 2 / sides + Mathf.PI / sides;
                return new Vector3(ring.cx + Mathf.Sin(angle) * ring.rx, ring.y, ring.cz + Mathf.Cos(angle) * ring.rz);
            }
            void Face(Vector3[] corners)
            {
                int first = vertices.Count; vertices.AddRange(corners);
                // Fans the polygon from its first corner: 4 corners give 2 triangles, a cap of n
                // sides gives n − 2.
                for (int i = 1; i < corners.Length - 1; i++) triangles.AddRange(new[] { first, first + i, first + i + 1 });
            }
            void Cap(Ring ring, bool top)
            {
                // A ring with a near-zero X radius is a point, so no cap is built.
                if (ring.rx < 1e-4f) return;
                var perimeter = new Vector3[sides];
                // Top caps go in side order, bottom caps in reverse, so both face outward.
                for (int i = 0; i < sides; i++) perimeter[i] = Point(ring, top ? i : sides - i);
                Face(perimeter);
            }
            for (int r = 0; r < rings.Length - 1; r++)
            {
                var lower = rings[r]; var upper = rings[r + 1];
                // When the rings descend in Y the quad winding is flipped so faces still point
                // outward.
                bool outwardUp = upper.y < lower.y;
                for (int i = 0; i < sides; i++)
                {
                    var a = Point(lower, i); var b = Point(lower, i + 1);
                    var c = Point(upper, i); var d = Point(upper, i + 1);
                    if (outwardUp) Face(new[] { a, c, d, b });
                    else Face(new[] { a, b, d, c });
                }
            }
            // The first ring is the top cap only when the rings descend; the last ring takes the
            // opposite role.
            Cap(rings[0], rings.Length > 1 && rings[1].y < rings[0].y);
            Cap(rings[rings.Length - 1], rings.Length <= 1 || !(rings[1].y < rings[0].y));
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
