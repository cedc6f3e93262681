/*
 * Builds Unity meshes from simple primitives (single triangles, capped line segments, joined
 * polylines, rectangles and caller-built vertex lists) and gives each mesh its own GameObject
 * under a shared runtime root. Callers fill a MeshInitData with I_Primitive objects and pass it to
 * Mesh. Mesh.Update asks every primitive for its vertex and triangle counts and allocates one set
 * of arrays. It then lets each primitive write its vertices at an offset and its triangle indices
 * counted from zero, and shifts those indices by the offset afterward. The MeshRender singleton
 * holds the shaders, the line texture and the root transform that Mesh reads, so CreateInstance
 * must run before any Mesh is built. Line and polyline geometry is laid out in the XY plane, with
 * uv set so caps and bodies sample different parts of the texture.
 */
using UnityEngine;
using System.Collections.Generic;

public class MeshRender
{
    /// <summary>
    /// Unity layer index given to GameObjects built with E_Layers.ScreenSpace; E_Layers.Default
    /// leaves the new GameObject's layer unchanged.
    /// </summary>
    private const int c_UnityLayer_ScreenSpace = 8;

    /// <summary>
    /// Threshold on the cosine of half the turn at a polyline joint. Below 0.9, a turn wider than
    /// about 52 degrees, LinesDef splits the strip into two capped pieces instead of mitering it.
    /// </summary>
    private const float c_LimitCosOfSharpAngle = 0.9f;

    /// <summary>
    /// Set only by CreateInstance and cleared by DestroyInstance. Mesh reads it through
    /// GetInstance, so it is null before creation and after destruction.
    /// </summary>
    private static MeshRender s_Instance;

    private Texture2D m_TextureLine;
    private Shader m_ShaderLine;

    private Shader m_ShaderNoTexture;

    /// <summary>
    /// Parent transform for every Mesh GameObject built while this instance exists.
    /// </summary>
    private Transform m_RuntimeRootTransform;

    private MeshRender()
    {
        m_TextureLine = Resources.Load("Textures/alphacircle") as Texture2D;
        m_ShaderLine = Shader.Find("texAlphaVertexColorUnlitFixedPipe");

        m_ShaderNoTexture = Shader.Find("vertexColorUnlitFixedPipe");

        // GameObject.Find returns null when no active object has this name, and the next line
        // would then throw, so _RuntimeRoot must be active in the scene when CreateInstance runs.
        GameObject runtimeRoot = GameObject.Find("_RuntimeRoot");
        m_RuntimeRootTransform = runtimeRoot.transform;
    }

    /// <summary>
    /// Replaces any earlier instance with a new one, which reloads the texture and shaders and
    /// looks up the root transform again.
    /// </summary>
    public static void CreateInstance()
    {
        s_Instance = new MeshRender();
    }

    public static void DestroyInstance()
    {
        s_Instance = null;
    }

    public static MeshRender GetInstance()
    {
        return s_Instance;
    }

    /// <summary>
    /// Each call makes a new Material, so meshes built with E_Material.Lines do not share one; the
    /// line texture becomes its main texture.
    /// </summary>
    public Material CreateLineMaterial()
    {
        Material mat = new Material(m_ShaderLine);

        mat.mainTexture = m_TextureLine;
        return mat;
    }

    public Material CreateNoTextureMaterial()
    {
        Material mat = new Material(m_ShaderNoTexture);
        return mat;
    }

    /// <summary>
    /// One triangle with one color per corner. All three uvs sit at the texture's center, so with a
    /// textured material every corner samples the same point and only the vertex colors vary.
    /// </summary>
    public class TriangleDef : I_Primitive
    {
        public readonly Vector3 m_P1;
        public readonly Vector3 m_P2;
        public readonly Vector3 m_P3;

        public readonly Color m_Color1;
        public readonly Color m_Color2;
        public readonly Color m_Color3;

        public TriangleDef(
            Vector3 p1, Vector3 p2, Vector3 p3,
            Color color1, Color color2, Color color3)
        {
            m_P1 = p1;
            m_P2 = p2;
            m_P3 = p3;

            m_Color1 = color1;
            m_Color2 = color2;
            m_Color3 = color3;
        }

        int I_Primitive.GetTrianglesCount()
        {
            return 1;
        }

        int I_Primitive.GetVerticesCount()
        {
            return 3;
        }

        void I_Primitive.FillData(int fromVertIndex, Vector3[] coord, Color[] color, Vector2[] uv, int fromIndicesIndex, int[] tri)
        {
            coord[fromVertIndex] = m_P1;
            coord[fromVertIndex + 1] = m_P2;
            coord[fromVertIndex + 2] = m_P3;

            uv[fromVertIndex] = new Vector2(0.5f, 0.5f);
            uv[fromVertIndex + 1] = new Vector2(0.5f, 0.5f);
            uv[fromVertIndex + 2] = new Vector2(0.5f, 0.5f);

            color[fromVertIndex] = m_Color1;
            color[fromVertIndex + 1] = m_Color2;
            color[fromVertIndex + 2] = m_Color3;

            // These indices are local to this primitive (0 to 2); Mesh.Update adds the primitive's
            // vertex offset afterward.
            tri[fromIndicesIndex] = 0;
            tri[fromIndicesIndex + 1] = 1;
            tri[fromIndicesIndex + 2] = 2;
        }
    }

    /// <summary>
    /// A straight segment drawn as three quads in the XY plane: a half-width cap behind m_From, the
    /// body from m_From to m_To, and a half-width cap past m_To.
    /// </summary>
    public class LineDef : I_Primitive
    {
        public Vector3 m_From;
        public Vector3 m_To;
        public float m_WidthHalf;
        public Color m_Color;

        public LineDef(Vector3 from, Vector3 to, float width, Color color)
        {
            m_From = from;
            m_To = to;
            m_WidthHalf = 0.5f * width;
            m_Color = color;
        }

        /// <summary>
        /// Six triangles over eight local vertices, laid out as four pairs along the segment: 0-1
        /// at the back cap edge, 2-3 at m_From, 4-5 at m_To and 6-7 at the front cap edge. Each row
        /// of three indices belongs to one quad between neighbouring pairs, two rows per quad.
        /// </summary>
        private static int[] c_Triangles = new int[] {
        0, 2, 1,
        2, 3, 1,
        2, 4, 3,
        4, 5, 3,
        4, 6, 5,
        6, 7, 5
        };

        int I_Primitive.GetTrianglesCount()
        {
            return 6;
        }

        int I_Primitive.GetVerticesCount()
        {
            return 8;
        }

        void I_Primitive.FillData(int fromVertIndex, Vector3[] coord, Color[] color, Vector2[] uv, int fromIndicesIndex, int[] tri)
        {
            // c1 is the unit direction and c2 is c1 turned clockwise in XY. A zero-length segment
            // normalizes to the zero vector, which collapses every vertex onto m_From.
            Vector3 c1 = (m_To - m_From).normalized;
            Vector3 c2 = new Vector3(c1.y, -c1.x, 0.0f);

            // Example: m_From (0,0,0), m_To (2,0,0) and width 1 give c1 (1,0,0) and c2 (0,-1,0).
            // Vertices 0 to 7 land at (-0.5,-0.5), (-0.5,0.5), (0,-0.5), (0,0.5), (2,-0.5),
            // (2,0.5), (2.5,-0.5) and (2.5,0.5), all at z 0.
            coord[fromVertIndex] = m_From - c1 * m_WidthHalf + c2 * m_WidthHalf;
            coord[fromVertIndex + 1] = m_From - c1 * m_WidthHalf - c2 * m_WidthHalf;

            coord[fromVertIndex + 2] = m_From + c2 * m_WidthHalf;
            coord[fromVertIndex + 3] = m_From - c2 * m_WidthHalf;

            coord[fromVertIndex + 4] = m_To + c2 * m_WidthHalf;
            coord[fromVertIndex + 5] = m_To - c2 * m_WidthHalf;

            coord[fromVertIndex + 6] = m_To + c1 * m_WidthHalf + c2 * m_WidthHalf;
            coord[fromVertIndex + 7] = m_To + c1 * m_WidthHalf - c2 * m_WidthHalf;

            // u is 0 at the back cap edge, 0.5 over the whole body and 1 at the front cap edge, so
            // the caps take the texture's left and right halves and the body stretches its middle
            // column. v is 0 on the +c2 side and 1 on the -c2 side.
            uv[fromVertIndex] = new Vector2(0, 0);
            uv[fromVertIndex + 1] = new Vector2(0, 1);

            uv[fromVertIndex + 2] = new Vector2(0.5f, 0);
            uv[fromVertIndex + 3] = new Vector2(0.5f, 1);

            uv[fromVertIndex + 4] = new Vector2(0.5f, 0);
            uv[fromVertIndex + 5] = new Vector2(0.5f, 1);

            uv[fromVertIndex + 6] = new Vector2(1, 0);
            uv[fromVertIndex + 7] = new Vector2(1, 1);

            for (int vc = 0; vc < 8; vc++)
            {
                color[fromVertIndex + vc] = m_Color;
            }

            // Copies all 18 local indices. fromIndicesIndex is a by-value parameter, so advancing
            // it here leaves the caller's index unchanged.
            for (int ic = 0; ic < 18; ic++)
            {
                tri[fromIndicesIndex] = c_Triangles[ic];
                fromIndicesIndex++;
            }
        }
    }

    /// <summary>
    /// A polyline of joined segments with colors per joint. The constructor walks the points once
    /// to count vertices and triangles, and FillData repeats the same walk to write them. The
    /// branches of the two walks must stay identical, or Mesh.Update allocates the wrong sizes and
    /// misplaces every later primitive.
    /// </summary>
    public class LinesDef : I_Primitive
    {
        /// <summary>
        /// beginEnd keeps u at 0.5 along the body and at 0 on the cap edges; continuous sets u to
        /// path distance times m_UvToMeterScale.
        /// </summary>
        public enum E_LineType
        {
            beginEnd,
            continuous
        }

        /// <summary>
        /// Holds the caller's list itself, so the counts cached in the constructor go stale if the
        /// list changes before FillData.
        /// </summary>
        private List<Vector3> m_Poses;
        /// <summary>
        /// Needs 2*Count-2 entries, used in this order: one for the first point, an incoming and an
        /// outgoing color for each interior point, and one for the last point.
        /// </summary>
        private List<Color> m_Colors;
        private float m_WidthHalf;
        private bool m_Loop;
        private E_LineType m_LineType;
        /// <summary>
        /// Only used in continuous mode.
        /// </summary>
        private float m_UvToMeterScale;
        private bool m_InvertTexV;

        //cached data 
        private int m_TrianglesCount;
        private int m_VerticesCount;

        /// <summary>
        /// Reads poses[1] before the loop, so at least two points are required.
        /// </summary>
        public LinesDef(List<Vector3> poses, List<Color> colors, float width, bool loop,
            E_LineType lineType = E_LineType.beginEnd, float uvToMeterScale = 1.0f, bool invertTexV = false)
        {
            m_Poses = poses;
            m_Colors = colors;
            m_WidthHalf = width / 2.0f;
            m_Loop = loop;
            m_LineType = lineType;
            m_UvToMeterScale = uvToMeterScale;
            m_InvertTexV = invertTexV;

            m_TrianglesCount = 0;
            m_VerticesCount = 0;

            // frist marks the first point of an open line, which gets a begin cap; second marks
            // the first point of a loop, which gets a plain pair of vertices and no cap.
            bool frist = !m_Loop;
            bool second = m_Loop;
            bool last = false;
            Vector2 dirPrev;
            // A loop treats its last point as the same joint as point 0: point 0 takes its
            // incoming direction from the second-to-last point, and the last point's outgoing
            // direction leads to point 1. An open line starts with dirPrev equal to its first
            // segment, so its first joint counts as straight.
            if (m_Loop)
            {
                dirPrev = m_Poses[0] - m_Poses[m_Poses.Count - 2];
            }
            else
            {
                dirPrev = m_Poses[1] - m_Poses[0];
            }

            int curColorIndex = 0;
            for (int i = 0; i < m_Poses.Count; i++)
            {
                Vector2 dir;
                Color c1 = m_Colors[curColorIndex++];
                Color c2;
                if (i < m_Poses.Count - 1)
                {
                    dir = m_Poses[i + 1] - m_Poses[i];

                    // Point 0 has no incoming segment, so it reads one color and uses it on both
                    // sides.
                    c2 = (i > 0) ? m_Colors[curColorIndex++] : c1;
                }
                else
                {
                    // The last point has no outgoing segment. An open line reuses the incoming
                    // direction, so its end cap is square to the last segment; a loop points on to
                    // point 1 to shape the closing joint.
                    c2 = c1;
                    last = true;
                    if (m_Loop)
                    {
                        dir = m_Poses[1] - m_Poses[i];
                    }
                    else
                    {
                        dir = m_Poses[i] - m_Poses[i - 1];
                    }
                }

                // Each normal is its direction turned clockwise. The normalized sum of the two
                // normals is the miter direction, and its dot with either normal is the cosine of
                // half the turn angle (1 for a straight run).
                Vector2 normalDir1 = new Vector2(dir.y, -dir.x);
                normalDir1.Normalize();
                Vector2 normalDir2 = new Vector2(dirPrev.y, -dirPrev.x);
                normalDir2.Normalize();

                Vector2 quadDir = (normalDir1 + normalDir2).normalized;
                float dot = Vector2.Dot(quadDir, normalDir1);

                bool isSharpAngle = dot < c_LimitCosOfSharpAngle;

                // Counts the pair that ends the incoming segment; this is skipped at the start of
                // an open line, where nothing exists yet. The 1/dot scaling keeps each edge half a
                // width from the center line: a 40 degree turn gives dot about 0.94 and an offset
                // of about 1.06 half widths.
                if (m_VerticesCount != 0 || second)
                {
                    if (isSharpAngle)
                    {
                        quadDir = m_WidthHalf * normalDir2;
                    }
                    else
                    {
                        quadDir *= m_WidthHalf / dot;
                    }

                    m_VerticesCount += 2;
                    // Mirrors AddTwoTriangles, which adds no triangles until four vertices exist.
                    if (m_VerticesCount > 2)
                    {
                        m_TrianglesCount += 2;
                    }

                    // && binds tighter than ||, so this reads (sharp and not a loop's first point)
                    // or (last point of an open line). Either case adds an end cap: one more pair
                    // and two triangles.
                    if (isSharpAngle && (!second) || last && (!m_Loop))
                    {
                        m_VerticesCount += 2;
                        m_TrianglesCount += 2;
                    }
                }

                // A sharp joint, or the first point of an open line, starts a new piece: a begin
                // cap pair plus a pair at the point, joined by two triangles. The last point never
                // starts one.
                if ((isSharpAngle || frist) && !last)
                {
                    m_VerticesCount += 4;
                    m_TrianglesCount += 2;
                }
                else if (c1 != c2)
                {
                    // At a smooth joint where the color changes, a second pair at the same place
                    // carries the new color. No triangles join the two pairs, so the color edge is
                    // hard.
                    m_VerticesCount += 2;
                }

                frist = false;
                second = false;
                last = false;
                dirPrev = dir;
            }
        }

        //I_Phimitive
        int I_Primitive.GetTrianglesCount()
        {
            return m_TrianglesCount;
        }

        int I_Primitive.GetVerticesCount()
        {
            return m_VerticesCount;
        }

        void I_Primitive.FillData(int fromVertIndex, Vector3[] coord, Color[] color, Vector2[] uv, int fromIndicesIndex, int[] tri)
        {
            // Where this primitive's vertices start. Differences from it give the local indices
            // for triangles and show whether anything has been written yet.
            int fromVertIndexBegin = fromVertIndex;

            bool frist = !m_Loop;
            bool second = m_Loop;
            bool last = false;
            Vector2 dirPrev;
            if (m_Loop)
            {
                dirPrev = m_Poses[0] - m_Poses[m_Poses.Count - 2];
            }
            else
            {
                dirPrev = m_Poses[1] - m_Poses[0];
            }

            // Distance along the polyline to the current point, summed from the XY segment
            // lengths; continuous uv reads it.
            float pathLength = 0.0f;

            int curColorIndex = 0;
            for (int i = 0; i < m_Poses.Count; i++)
            {
                Vector2 dir;
                Color c1 = m_Colors[curColorIndex++];
                Color c2;
                if (i < m_Poses.Count - 1)
                {
                    dir = m_Poses[i + 1] - m_Poses[i];

                    c2 = (i > 0) ? m_Colors[curColorIndex++] : c1;
                }
                else
                {
                    c2 = c1;
                    last = true;
                    if (m_Loop)
                    {
                        dir = m_Poses[1] - m_Poses[i];
                    }
                    else
                    {
                        dir = m_Poses[i] - m_Poses[i - 1];
                    }
                }

                Vector2 dirNormal = new Vector2(dir.y, -dir.x);
                dirNormal.Normalize();
                Vector2 dirPrevNormal = new Vector2(dirPrev.y, -dirPrev.x);
                dirPrevNormal.Normalize();

                Vector2 rectDir = (dirNormal + dirPrevNormal).normalized;
                float dot = Vector2.Dot(rectDir, dirNormal);

                bool isSharpAngle = dot < c_LimitCosOfSharpAngle;

                // Same branches as the constructor's walk. The pair written here closes the
                // incoming segment: along the miter at smooth joints, or square to the incoming
                // segment at sharp ones so that piece ends flat before its cap.
                if (fromVertIndex != fromVertIndexBegin || second)
                {
                    if (isSharpAngle)
                    {
                        rectDir = m_WidthHalf * dirPrevNormal;
                    }
                    else
                    {
                        rectDir *= m_WidthHalf / dot;
                    }

                    // The + side gets v 0 and the - side v 1, the same as AddBeginVertices.
                    coord[fromVertIndex] = m_Poses[i] + MathUtils.Vector2to3(rectDir);
                    color[fromVertIndex] = c1;
                    uv[fromVertIndex] = GetUvMiddle(true, pathLength);
                    fromVertIndex++;
                    coord[fromVertIndex] = m_Poses[i] - MathUtils.Vector2to3(rectDir);
                    color[fromVertIndex] = c1;
                    uv[fromVertIndex] = GetUvMiddle(false, pathLength);
                    fromVertIndex++;

                    // Joins the previous pair to this pair. At a loop's first point only two
                    // vertices exist, so nothing is added.
                    AddTwoTriangles(tri, ref fromIndicesIndex, fromVertIndex - fromVertIndexBegin);

                    if (isSharpAngle && (!second) || last && (!m_Loop))
                    {
                        // End cap: a beginEnd of -1 moves the cap pair half a width forward along
                        // the incoming direction, past the point.
                        AddBeginVertices(pathLength, m_Poses[i], c1, dirPrev.normalized, -1.0f, coord, color, uv, ref fromVertIndex);
                        AddTwoTriangles(tri, ref fromIndicesIndex, fromVertIndex - fromVertIndexBegin);
                    }
                }

                if ((isSharpAngle || frist) && !last)
                {
                    // Begin cap half a width behind the point along the outgoing direction, then a
                    // pair at the point square to the outgoing segment. At a sharp joint this new
                    // piece overlaps the previous piece's end cap.
                    AddBeginVertices(pathLength, m_Poses[i], c2, dir.normalized, 1.0f, coord, color, uv, ref fromVertIndex);

                    rectDir = m_WidthHalf * dirNormal;
                    coord[fromVertIndex] = m_Poses[i] + MathUtils.Vector2to3(rectDir);
                    color[fromVertIndex] = c2;
                    uv[fromVertIndex] = GetUvMiddle(true, pathLength);
                    fromVertIndex++;
                    coord[fromVertIndex] = m_Poses[i] - MathUtils.Vector2to3(rectDir);
                    color[fromVertIndex] = c2;
                    uv[fromVertIndex] = GetUvMiddle(false, pathLength);
                    fromVertIndex++;

                    AddTwoTriangles(tri, ref fromIndicesIndex, fromVertIndex - fromVertIndexBegin);
                }
                else if (c1 != c2)
                {
                    // rectDir still holds the miter computed above, so the new-color pair lands
                    // exactly on the pair just written.
                    coord[fromVertIndex] = m_Poses[i] + MathUtils.Vector2to3(rectDir);
                    color[fromVertIndex] = c2;
                    uv[fromVertIndex] = GetUvMiddle(true, pathLength);
                    fromVertIndex++;
                    coord[fromVertIndex] = m_Poses[i] - MathUtils.Vector2to3(rectDir);
                    color[fromVertIndex] = c2;
                    uv[fromVertIndex] = GetUvMiddle(false, pathLength);
                    fromVertIndex++;
                }

                frist = false;
                second = false;
                last = false;
                dirPrev = dir;
                // The distance is added after the point's vertices are written, so each point uses
                // the path length up to itself.
                pathLength += dir.magnitude;
            }

            // Flips v for every vertex this primitive wrote, caps included.
            if (m_InvertTexV)
            {
                for (int i= fromVertIndexBegin; i< fromVertIndex; i++)
                {
                    uv[i] = new Vector2(uv[i].x, 1.0f-uv[i].y);
                }
            }
        }

        /// <summary>
        /// uv for a pair at a point: v 0 on the + side and 1 on the - side. In continuous mode u is
        /// distance times scale, so 3 m at scale 0.5 gives u 1.5, and u keeps growing past 1 along
        /// long lines.
        /// </summary>
        private Vector2 GetUvMiddle(bool upPos, float distanceMeters)
        {
            Vector2 uv;
            switch(m_LineType)
            {
                case E_LineType.beginEnd:
                    {
                        uv = upPos ? new Vector2(0.5f, 0.0f) : new Vector2(0.5f, 1.0f);
                    }
                break;
                case E_LineType.continuous:
                    {
                        float v = upPos ? 0.0f : 1.0f;
                        uv = new Vector2(distanceMeters * m_UvToMeterScale, v);
                    }
                break;
                // Reached only for values outside the two defined line types.
                default:
                    {
                        uv = new Vector2(0.0f, 0.0f);
                    }
                break;
            }
            return uv;
        }

        /// <summary>
        /// u for cap edges. beginEnd gives 0 to both begin and end caps, so each cap spans u 0 to
        /// 0.5 toward its body pair. continuous uses the cap edge's own distance, half a width
        /// before or after the point.
        /// </summary>
        private float GetTexUBegin(float distanceMeters)
        {
            switch (m_LineType)
            {
                case E_LineType.beginEnd:
                    return 0.0f;
                case E_LineType.continuous:
                    return distanceMeters * m_UvToMeterScale;
            }

            return 0.0f;
        }

        /// <summary>
        /// A beginEnd of 1 places the pair half a width behind pos along dirNormalized (begin cap);
        /// -1 places it half a width ahead (end cap). Example: pos (5,0), direction (1,0), half
        /// width 0.5 and beginEnd -1 give vertices (5.5,-0.5) and (5.5,0.5).
        /// </summary>
        private void AddBeginVertices(float distanceMeters, Vector3 pos, Color vertColor, Vector3 dirNormalized, float beginEnd, 
            Vector3[] coord, Color[] color, Vector2[] uv, ref int fromVertIndex)
        {
            Vector2 dirNorm = new Vector2(dirNormalized.y, -dirNormalized.x);
            dirNorm.Normalize();
            dirNorm *= m_WidthHalf;
            pos -= beginEnd * m_WidthHalf * dirNormalized;
            float texUBegin = GetTexUBegin(distanceMeters - beginEnd * m_WidthHalf);
            coord[fromVertIndex] = pos + MathUtils.Vector2to3(dirNorm);
            color[fromVertIndex] = vertColor;
            uv[fromVertIndex] = new Vector2(texUBegin, 0);
            fromVertIndex++;

            coord[fromVertIndex] = pos - MathUtils.Vector2to3(dirNorm);
            color[fromVertIndex] = vertColor;
            uv[fromVertIndex] = new Vector2(texUBegin, 1);
            fromVertIndex++;
        }

        /// <summary>
        /// vertIndexCur is the local count of vertices written so far. The last four are taken as
        /// two pairs (+,-) and joined as a quad, so 6 gives triangles (2,4,5) and (2,5,3). With
        /// fewer than four vertices there is no earlier pair, and nothing is added.
        /// </summary>
        private void AddTwoTriangles(int[] tri, ref int fromIndicesIndex, int vertIndexCur)
        {
            if (vertIndexCur <= 3)
                return;

            tri[fromIndicesIndex++] = vertIndexCur - 4;
            tri[fromIndicesIndex++] = vertIndexCur - 2;
            tri[fromIndicesIndex++] = vertIndexCur - 1;

            tri[fromIndicesIndex++] = vertIndexCur - 4;
            tri[fromIndicesIndex++] = vertIndexCur - 1;
            tri[fromIndicesIndex++] = vertIndexCur - 3;
        }
    }

    /// <summary>
    /// Wraps caller-built vertex lists and an index array. SetVertices and SetIndices must both run
    /// before Mesh.Update reads the counts. Indices count from this object's first vertex, because
    /// Update adds the offset.
    /// </summary>
    public class MeshDef : I_Primitive
    {
        private int[] m_Indices;
        private List<Vector3> m_VertPos;
        private List<Vector2> m_Uv;
        private List<Color> m_Colors;

        public MeshDef()
        {
        }

        int I_Primitive.GetTrianglesCount()
        {
            return m_Indices.Length / 3;
        }

        int I_Primitive.GetVerticesCount()
        {
            return m_VertPos.Count;
        }

        /// <summary>
        /// The uv and color lists are read at every position index, so they need at least as many
        /// entries as the position list.
        /// </summary>
        void I_Primitive.FillData(int fromVertIndex, Vector3[] coord, Color[] color, Vector2[] uv, int fromIndicesIndex, int[] tri)
        {
            for (int index = 0; index < m_VertPos.Count; index++)
            {
                coord[fromVertIndex] = m_VertPos[index];
                uv[fromVertIndex] = m_Uv[index];
                color[fromVertIndex] = m_Colors[index];
                fromVertIndex++;
            }

            for (int index = 0; index < m_Indices.Length; index++)
            {
                tri[fromIndicesIndex] = m_Indices[index];
                fromIndicesIndex++;
            }
        }

        /// <summary>
        /// Keeps the caller's array itself, so later changes to it show up in the next Update.
        /// </summary>
        public void SetIndices(int[] indices)
        {
            m_Indices = indices;
        }

        /// <summary>
        /// Copies the first count entries into a new array; a count above indices.Length throws.
        /// </summary>
        public void SetIndices(int[] indices, int count)
        {
            m_Indices = new int[count];
            for (int i = 0; i < count; i++)
            {
                m_Indices[i] = indices[i];
            }
        }

        /// <summary>
        /// Keeps references to the three lists rather than copies.
        /// </summary>
        public void SetVertices(List<Vector3> pos, List<Vector2> uv, List<Color> color)
        {
            m_VertPos = pos;
            m_Uv = uv;
            m_Colors = color;
        }
    }

    /// <summary>
    /// A quad centered on m_Pos with corners at m_Pos plus or minus m_Forward and m_Right, so those
    /// vectors are half extents. u runs from uMin to uMax along m_Forward, and v from vMin to vMax
    /// along m_Right.
    /// </summary>
    public class Rectangle : I_Primitive
    {
        private Vector3 m_Pos;
        private Vector3 m_Forward;
        private Vector3 m_Right;
        private float m_UMin;
        private float m_VMin;
        private float m_UMax;
        private float m_VMax;
        private Color m_Color;

        public Rectangle(Vector3 pos, Vector3 forward, Vector3 right, float uMin, float vMin, float uMax, float vMax, Color color)
        {
            m_Pos = pos;
            m_Forward = forward;
            m_Right = right;
            m_UMin = uMin;
            m_VMin = vMin;
            m_UMax = uMax;
            m_VMax = vMax;
            m_Color = color;
        }

        int I_Primitive.GetTrianglesCount()
        {
            return 2;
        }

        int I_Primitive.GetVerticesCount()
        {
            return 4;
        }

        /// <summary>
        /// Both triangles share the diagonal between vertices 0 and 1, which are opposite corners.
        /// The indices are local; Mesh.Update offsets them.
        /// </summary>
        void I_Primitive.FillData(int fromVertIndex, Vector3[] coord, Color[] color, Vector2[] uv, int fromIndicesIndex, int[] tri)
        {
            // First triangle.
            tri[fromIndicesIndex++] = 0;
            tri[fromIndicesIndex++] = 2;
            tri[fromIndicesIndex++] = 1;

            // Second triangle.
            tri[fromIndicesIndex++] = 0;
            tri[fromIndicesIndex++] = 1;
            tri[fromIndicesIndex++] = 3;

            // Bottom-left vertex.
            coord[fromVertIndex] = m_Pos - m_Forward - m_Right; // world position.
            uv[fromVertIndex] = new Vector2(m_UMin, m_VMin); // texture tile locator.
            color[fromVertIndex] = m_Color; // color
            fromVertIndex++;

            // Top-right vertex.
            coord[fromVertIndex] = m_Pos + m_Forward + m_Right; // world position.
            uv[fromVertIndex] = new Vector2(m_UMax, m_VMax); // texture tile locator.
            color[fromVertIndex] = m_Color; // color
            fromVertIndex++;

            // Top-left vertex.
            coord[fromVertIndex] = m_Pos - m_Forward + m_Right; // world position.
            uv[fromVertIndex] = new Vector2(m_UMin, m_VMax); // texture tile locator.
            color[fromVertIndex] = m_Color; // color
            fromVertIndex++;

            // Bottom-right vertex.
            coord[fromVertIndex] = m_Pos + m_Forward - m_Right; // world position.
            uv[fromVertIndex] = new Vector2(m_UMax, m_VMin); // texture tile locator.
            color[fromVertIndex] = m_Color; // color
            fromVertIndex++;
        }
    }

    /// <summary>
    /// Ordered list of primitives; their order sets the order of their vertices and triangles in
    /// the built mesh.
    /// </summary>
    public class MeshInitData
    {
        public List<I_Primitive> m_Primitives = new List<I_Primitive>();

        public MeshInitData()
        {
        }

        public void AddPrimitive(I_Primitive primitive)
        {
            m_Primitives.Add(primitive);
        }

        public int GetPrimitivesCount()
        {
            return m_Primitives.Count;
        }
    }

    public enum E_Layers
    {
        Default,
        ScreenSpace
    }

    /// <summary>
    /// Owns one GameObject with a MeshFilter and a MeshRenderer; Update can rebuild its geometry
    /// any number of times.
    /// </summary>
    public class Mesh
    {
        public enum E_Material
        {
            NoTexture,
            Lines,
            Custom
        }

        /// <summary>
        /// Rebuilt from scratch on every Update and then handed to the Unity mesh.
        /// </summary>
        private Vector3[] m_Coords;
        private Color[] m_Colors;
        private Vector2[] m_Uvs;
        private int[] m_Tris;

        private E_Material m_Material;

        private GameObject m_GameObject;

        /// <summary>
        /// Reads the MeshRender singleton for materials and the parent transform, so
        /// MeshRender.CreateInstance must have run.
        /// </summary>
        public Mesh(
            MeshInitData initData,
            E_Material material,
            string gameObjectName,
            int renderQueue = 0,
            E_Layers layers = E_Layers.Default,
            Material customMaterial = null)
        {
            m_Material = material;
            m_GameObject = new GameObject(gameObjectName);

            if (layers == E_Layers.ScreenSpace)
            {
                m_GameObject.layer = c_UnityLayer_ScreenSpace;
            }

            m_GameObject.AddComponent<MeshFilter>().mesh = new UnityEngine.Mesh();
            MeshRenderer meshRenderer = m_GameObject.AddComponent<MeshRenderer>();

            // Lines and NoTexture each get a new Material; Custom uses the given material.
            switch (m_Material)
            {
                case E_Material.Lines:
                    meshRenderer.material = MeshRender.GetInstance().CreateLineMaterial();
                    break;

                case E_Material.NoTexture:
                    meshRenderer.material = MeshRender.GetInstance().CreateNoTextureMaterial();
                    break;

                case E_Material.Custom:
                    meshRenderer.material = customMaterial;
                    break;
            }

            // Applied after the material is chosen; the default 0 is passed through unchanged.
            meshRenderer.material.renderQueue = renderQueue;

            m_GameObject.transform.parent = MeshRender.GetInstance().m_RuntimeRootTransform;

            Update(initData);
        }

        public void SetTransform(Vector3 pos, Quaternion rot)
        {
            m_GameObject.transform.position = pos;
            m_GameObject.transform.rotation = rot;
        }

        public void Update(MeshInitData initData)
        {
            int verticesTotal = 0;
            int trianglesTotal = 0;

            // The first pass sizes the shared arrays from the counts each primitive reports.
            // FillData must write exactly that many vertices and three indices per triangle.
            foreach (I_Primitive primitive in initData.m_Primitives)
            {
                verticesTotal += primitive.GetVerticesCount();
                trianglesTotal += primitive.GetTrianglesCount();
            }

            m_Coords = new Vector3[verticesTotal];
            m_Colors = new Color[verticesTotal];
            m_Uvs = new Vector2[verticesTotal];
            m_Tris = new int[3 * trianglesTotal];

            int curVertIndex = 0;
            int curTrisIndex = 0;
            foreach (I_Primitive primitive in initData.m_Primitives)
            {
                // Example: a TriangleDef followed by a Rectangle. The triangle fills vertices 0-2
                // and indices 0-2 with 0,1,2. The rectangle fills vertices from 3 and indices from
                // 3 with 0,2,1,0,1,3, which the loop below turns into 3,5,4,3,4,6.
                primitive.FillData(curVertIndex, m_Coords, m_Colors, m_Uvs, curTrisIndex, m_Tris);

                int trisCount = primitive.GetTrianglesCount();
                for (int icb = 0; icb < 3 * trisCount; icb++)
                {
                    m_Tris[curTrisIndex] += curVertIndex;
                    curTrisIndex++;
                }

                curVertIndex += primitive.GetVerticesCount();
            }

            UnityEngine.Mesh mesh = m_GameObject.GetComponent<MeshFilter>().mesh;
            // Clearing first lets the new vertex array be shorter than the old one without old
            // triangle indices pointing past its end. Triangles are assigned after vertices for
            // the same reason.
            mesh.Clear();
            mesh.vertices = m_Coords;
            mesh.colors = m_Colors;
            mesh.uv = m_Uvs;
            mesh.triangles = m_Tris;
            // Normals come from the new triangles; bounds are refit to the new vertices.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        public void Destroy()
        {
            // Passes the field by reference so the helper can change it.
            PtUtils.DestroyGameObject(ref m_GameObject);
        }
    }

    /// <summary>
    /// Contract used by Mesh.Update: the counts must match what FillData writes. Vertices start at
    /// fromVertIndex, and indices start at fromIndicesIndex, counted from the primitive's own first
    /// vertex.
    /// </summary>
    public interface I_Primitive
    {
        int GetVerticesCount();
        int GetTrianglesCount();

        void FillData(int fromVertIndex, Vector3[] coord, Color[] color, Vector2[] uv, int fromIndicesIndex, int[] tri);
    }
}
