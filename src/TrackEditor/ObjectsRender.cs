/*
 * Builds the track's decorative objects as textured quads. The constructor first reads atlas
 * textures and object types from an XML resource. It then sorts the map objects by their type's
 * atlas and bakes one mesh per loaded atlas. Each quad sits at its object's world position, is
 * sized from its texels or a forced size, and is rotated around Z. Map objects whose name has no
 * type are left out, and Destroy frees only the baked meshes.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class ObjectsRender
{
    class TextureAtlas
    {        
        public TextureAtlas(string texName)
        {
            m_Tex = Resources.Load("Textures/Objects/" + texName) as Texture2D;
            Shader shader = Shader.Find("texAlphaVertexColorUnlitFixedPipe");
            m_Material = new Material(shader);
            // The material shares this texture and is handed to the atlas's mesh in InitRender.
            m_Material.mainTexture = m_Tex;
        }

        public void Destroy()
        {
            if (m_RenderMesh != null)
            {
                m_RenderMesh.Destroy();
                m_RenderMesh = null;
            }
        }

        public Texture2D m_Tex;
        public Material m_Material;

        public MeshRender.Mesh m_RenderMesh;        
    }

    class ObjectType
    {
        public ObjectType(int textureId, Vector2 coordMin, Vector2 coordMax)
        {
            m_TextureId = textureId;
            m_TexCoordMin = coordMin;
            m_TexCoordMax = coordMax;            
        }

        public void SetForcedSize(float xSize, float ySize)
        {
            m_ForcedSize = new Vector2(xSize, ySize);
        }

        public void SetForcedRotation(float rotationDeg)
        {
            m_ForcedRotationDeg = rotationDeg;
        }

        public int m_TextureId;
        public Vector2 m_TexCoordMin;
        public Vector2 m_TexCoordMax;
        /// <summary>
        /// float.MaxValue marks a forced size or rotation as unset. AddObjectToInitData tests for
        /// values below it to choose between the forced value and the texture-derived or default
        /// one.
        /// </summary>
        public Vector2 m_ForcedSize = new Vector2(float.MaxValue, float.MaxValue);
        public float m_ForcedRotationDeg = float.MaxValue;
    }

    private const float c_ObjectsRotationAngleDeg = 35;

    /// <summary>
    /// Atlas ids in the XML must lie in 0..9, since the atlas array has this index plus one slots.
    /// </summary>
    private static int c_TextureAtlasMaxIndex = 9;
    
    private Dictionary<string, ObjectType> m_ObjectTypes = new Dictionary<string, ObjectType>();
    
    private TextureAtlas[] m_TexAtlases = new TextureAtlas[c_TextureAtlasMaxIndex + 1];    

    public ObjectsRender(TrackHolderVec track)
    {
        // Types must be loaded first, because InitRender reads both m_ObjectTypes and the atlases
        // filled here.
        InitObjectTypes("Ini/objectTypes");
        InitRender(track.GetMapObjects());
    }

    public void Destroy()
    {
        foreach(TextureAtlas texAtlas in m_TexAtlases)
        {
            if(texAtlas != null)
            {
                texAtlas.Destroy();
            }
        }
    }

    private void InitRender(List<TrackHolderVec.MapObject> objs)
    {
        // Each atlas slot filled by the XML gets its own mesh. The mesh is built from a full scan
        // of the objects that keeps those whose type points at this slot. An atlas with no
        // matching objects still gets a mesh built from empty init data.
        for (int i = 0; i < m_TexAtlases.Length; i++ )
        {
            if(m_TexAtlases[i] != null)
            {
                MeshRender.MeshInitData initData = new MeshRender.MeshInitData();
                foreach (TrackHolderVec.MapObject obj in objs)
                {
                    ObjectType type;
                    if(m_ObjectTypes.TryGetValue(obj.m_Name, out type))
                    {
                        if (type.m_TextureId == i)
                        {
                            AddObjectToInitData(initData, obj, type, m_TexAtlases[i].m_Tex.width, m_TexAtlases[i].m_Tex.height);
                        }
                    }
                }
                m_TexAtlases[i].m_RenderMesh = new MeshRender.Mesh(initData, MeshRender.Mesh.E_Material.Custom, "ObjectsRender" + i, RenderOrderZCoords.c_Objects, MeshRender.E_Layers.Default, m_TexAtlases[i].m_Material);         
            }
        }
    }

    private void AddObjectToInitData(MeshRender.MeshInitData initData, TrackHolderVec.MapObject obj, ObjectType type, float texWidth, float texHeight)
    {
        // 45 atlas texels give one world unit of half-extent. For example, a type spanning 90×45
        // texels gives side (2, 1) and a 4×2-unit quad.
        float texelsPerUnit = 45;

        Vector3 center = obj.m_WorldPos;
        Vector2 side;
        if (type.m_ForcedSize.x < float.MaxValue)
        {
            // The forced size is a full extent. It is halved because the quad reaches side in each
            // direction from the center.
            side = 0.5f * type.m_ForcedSize;
        }
        else
        {
            side = (type.m_TexCoordMax - type.m_TexCoordMin) / texelsPerUnit;
            side.x *= texWidth;
            side.y *= texHeight;
        }

        //rotation around Z axis
        Quaternion rot = Quaternion.Euler(0, 0, type.m_ForcedRotationDeg < float.MaxValue ? type.m_ForcedRotationDeg : c_ObjectsRotationAngleDeg);
        // The half-axes are rotated by the forced angle, or by 35 degrees when none is set.
        Vector3 sideX = rot * new Vector3(side.x, 0, 0);
        Vector3 sideY = rot * new Vector3(0, side.y, 0);

        MeshRender.MeshDef pr = new MeshRender.MeshDef();
        //following indices is the right one in local space, but after the y-axis mirror
        pr.SetIndices(new int[] { 0, 2, 1, 0, 1, 3 }); 
        List<Vector3> verts = new List<Vector3>(4);
        List<Vector2> uv = new List<Vector2>(4);
        List<Color> colors = new List<Color>(4);

        // Corners in the quad's own axes are -X-Y, +X+Y, -X+Y and +X-Y. The UVs below follow the
        // same order, and the two triangles share the diagonal from vertex 0 to 1.
        verts.Add(center - sideX - sideY);
        verts.Add(center + sideX + sideY);
        verts.Add(center - sideX + sideY);
        verts.Add(center + sideX - sideY);

        uv.Add(type.m_TexCoordMin);
        uv.Add(type.m_TexCoordMax);
        uv.Add(new Vector2(type.m_TexCoordMin.x, type.m_TexCoordMax.y));
        uv.Add(new Vector2(type.m_TexCoordMax.x, type.m_TexCoordMin.y));

        colors.Add(Color.white);
        colors.Add(Color.white);
        colors.Add(Color.white);
        colors.Add(Color.white);
        
        pr.SetVertices(verts, uv, colors);
        
        initData.AddPrimitive(pr);
    }

    private void InitObjectTypes(string configXML)
    {
        // The XML needs an ObjectTypes element. Its children are read in document order, and nodes
        // other than Texture and ObjectType are ignored.
        XmlDocument xmlDocument = XmlHelper.ReadXML(configXML);
        XmlNodeList rootNode = xmlDocument.GetElementsByTagName("ObjectTypes");
        XmlNodeList rootChilds = rootNode[0].ChildNodes;
        foreach (XmlNode node in rootChilds)
        {
            switch (node.Name)
            {
                case "Texture":
                    {
                        string name;
                        XmlHelper.GetValueOfAttribute(node, "name", out name);
                        int id;
                        XmlHelper.GetValueOfAttribute(node, "id", out id);                        
                        // A repeated id replaces the earlier atlas.
                        m_TexAtlases[id] = new TextureAtlas(name);
                    }
                    break;
                case "ObjectType":
                    {
                        string name;
                        XmlHelper.GetValueOfAttribute(node, "name", out name);
                        int textureId;
                        XmlHelper.GetValueOfAttribute(node, "tex", out textureId);
                        float xMin;
                        XmlHelper.GetValueOfAttribute(node, "xmin", out xMin);                        
                        float xMax;
                        XmlHelper.GetValueOfAttribute(node, "xmax", out xMax);                        
                        float yMin;
                        XmlHelper.GetValueOfAttribute(node, "ymin", out yMin);                        
                        float yMax;
                        XmlHelper.GetValueOfAttribute(node, "ymax", out yMax);

                        // A Texture element must come before any ObjectType that uses its id,
                        // because its width and height are read here.
                        float texWidth = m_TexAtlases[textureId].m_Tex.width;
                        float texHeight = m_TexAtlases[textureId].m_Tex.height;

                        //mirror around y
                        yMin = texHeight - yMin;
                        yMax = texHeight - yMax;

                        // Pixel coordinates become 0..1 UVs after the y flip. On a 512-high
                        // texture, ymin 10 and ymax 100 become 502 and 412, so min.y exceeds max.y
                        // and side.y comes out negative.
                        Vector2 min = new Vector2(xMin / texWidth, yMin / texHeight);
                        Vector2 max = new Vector2(xMax / texWidth, yMax / texHeight);

                        ObjectType t = new ObjectType(textureId, min, max);

                        float forcedYsize;
                        if (XmlHelper.GetValueOfAttribute(node, "forcedYsize", out forcedYsize, false))
                        {
                            // Keeps the texel aspect ratio. For a region 45 wide and 90 tall with
                            // forcedYsize 3, the ratio is 30 texels per unit and forcedXsize is
                            // 1.5.
                            float widthYRation = Mathf.Abs(yMax - yMin) / forcedYsize;
                            float forcedXsize = (xMax - xMin) / widthYRation;
                            t.SetForcedSize(forcedXsize, forcedYsize);
                        }

                        // The forcedYsize local only receives the rotation here, since the size
                        // was already stored on the type.
                        if (XmlHelper.GetValueOfAttribute(node, "forcedRotation", out forcedYsize, false))
                        {
                            t.SetForcedRotation(forcedYsize);
                        }

                        // A repeated name overwrites the earlier type.
                        m_ObjectTypes[name] = t;
                    }
                    break;                
                case "#comment":
                    break;
                case "#text":
                    break;                
                default:
                    break;
            }
        }
    }

}
