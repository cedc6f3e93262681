/*
 * Builds the track's background render meshes from separator polylines. Each open separator has
 * both endpoints snapped onto the nearest other separator. Those junctions become three-way graph
 * nodes joined by shared segments, and closed walks around the graph become polygon areas. Area
 * polygons with negative signed area are triangulated, colored by the surface determinator found
 * inside them, and merged into one triangle mesh. Unless only the white track is wanted, the goal
 * line, obstacles and separator lines also become line meshes, with special-line markers splitting
 * separators into textured pieces. The constructor runs these stages in a fixed order, since each
 * stage reads the lists the one before it filled, and Destroy releases the meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Xml;

public class AreasRender {

  /// <summary>
  /// With onlyWhiteTrack set, spec lines are not assigned, only areas whose determinator names the
  /// "track" surface are kept (drawn white), and no goal, obstacle or separator line meshes are
  /// built. Spec lines are assigned after GenerateIntersections, so the marker vertex indices
  /// already account for the vertices that step inserted.
  /// </summary>
  public AreasRender(TrackHolderVec track, bool onlyWhiteTrack = false) {
    // Surface, line type and line material tables must be filled first, because the area coloring
    // and line building in InitRenderer look them up by name.
    InitSurfaceTypes("Ini/visual_surfaces");

    m_Separators = CreateSeparators(track.GetSeparators());
    m_SurfaceDeterminators = track.GetSurfaceDeterminators();
    m_GoalLineList = track.GetGoalLinesList();
    m_Obstacles = track.GetObstacles();
    // GenerateIntersections changes the separators in place (endpoint vertices move, new vertices
    // are inserted), so BuildGraph and GenerateAreas must follow it, in that order.
    GenerateIntersections();
    BuildGraph();
    GenerateAreas();

    if (!onlyWhiteTrack) {
      AssingSpecLines(track.GetSpecLines());
    }

    InitRenderer(onlyWhiteTrack);
  }

  public void Destroy() {
    if (m_RenderMeshTris != null) {
      m_RenderMeshTris.Destroy();
      m_RenderMeshTris = null;
    }

    if (m_RenderMeshLines != null) {
      m_RenderMeshLines.Destroy();
      m_RenderMeshLines = null;
    }

    // m_ObstaclesMaterial and m_FinishMaterial are entries of this dictionary, because
    // FindLineMaterial only returns dictionary values, so this loop also destroys their meshes.
    foreach (var materialPair in m_LineMaterials) {
      materialPair.Value.Destroy();
    }

    // LineMaterial.Destroy sets m_Mesh to null, so this second call on an entry already destroyed
    // in the loop above does nothing.
    if (m_ObstaclesMaterial != null) {
      m_ObstaclesMaterial.Destroy();
    }
  }

  public void OnGui() {

  }

  /// <summary>
  /// Each call hands a new delegate that invokes the empty OnGui to OnGuiExecution.
  /// </summary>
  public void DbgTick() {
    System.Action callback = delegate() {
      OnGui();
    };
      
    OnGuiExecution.GetInstance().AddAction(callback);
  }

  /// <summary>
  /// Converts each track path into a polyline, passing 10 and 0.2 to the path's vertex generation.
  /// Each Separator keeps its SeparatorInfo so that id and line type stay reachable.
  /// </summary>
  List<Separator> CreateSeparators(List<TrackHolderVec.SeparatorInfo> input) {
    int segmentsPerUnit = 10;
    float maxAngleRadians = 0.2f;

    List<Separator> resultList = new List<Separator>(input.Count);

    foreach (var inSeprator in input) {
      bool isLoop = inSeprator.m_Path.IsLoop();
      List<Vector2> verticesList = inSeprator.m_Path.GenerateVerticesList(segmentsPerUnit, maxAngleRadians);
      Separator newSeparator = new Separator(isLoop, verticesList, inSeprator.m_Path.GetId(), inSeprator);

      resultList.Add(newSeparator);
    }

    return resultList;
  }

  /// <summary>
  /// Each spec line is attached to the separator vertex nearest to its position. An unknown type
  /// name gives a null material, and InitRenderer draws nothing for the stretch that follows such a
  /// marker.
  /// </summary>
  private void AssingSpecLines(List<TrackHolderVec.SpecLine> specLines) {
    foreach (var specLine in specLines) {
      int indexOfPoint;
      Separator separatorWithPoint = GetClosestSeparator(specLine.m_Pos, m_Separators, out indexOfPoint);
      LineMaterial material = FindLineMaterial(specLine.m_TypeName);
      separatorWithPoint.AddLineMaterialMarker(indexOfPoint, material, specLine.m_IsLeft);
    }

    // The markers must be in ascending vertex index order, because InitRenderer walks them as
    // consecutive piece boundaries.
    foreach (var separator in m_Separators) {
      separator.SortLineMaterialMarkers();
    }
  }

  /// <summary>
  /// Compares vertex distances only, not distances to edges. The strict comparison keeps the
  /// earlier separator on ties. An empty list returns null with pointIndex 0.
  /// </summary>
  Separator GetClosestSeparator(Vector2 worldPos, List<Separator> seps, out int pointIndex) {
    Separator closesetSeparator = null;
    pointIndex = 0;
    float minDistance = float.MaxValue;

    foreach (var separator in seps) {
      float temp;
      int tempIndex = separator.GetClosestPoint(worldPos, out temp);
      if (temp < minDistance) {
        minDistance = temp;
        closesetSeparator = separator;
        pointIndex = tempIndex;
      }
    }

    return closesetSeparator;
  }

  /// <summary>
  /// For every open separator, both end vertices are moved onto the nearest point of another
  /// separator. An Intersection is recorded with the point on the other separator as A and the
  /// moved endpoint as B.
  /// </summary>
  private void GenerateIntersections() {
    for (int i = 0; i < m_Separators.Count; ++i) {
      Separator sep = m_Separators[i];

      // Loop separators have no free ends, so they only ever receive inserted vertices from other
      // separators' endpoints.
      if (sep.IsLoop()) {
        continue;
      }

      int countMinusOne = sep.GetVerticesCount() - 1;

      //reindexes only temporary
      SeparatorPos posA = new SeparatorPos();
      posA.m_Sep = sep;
      // A handle from GetReindex is stored instead of a raw index, so the position stays valid
      // after later insertions shift this separator's vertices.
      posA.m_IndexToReindex = sep.GetReindex(0);
      // GetClosestPoint2 skips separator i and inserts the found point into the other separator,
      // so both sides of the junction end up sharing the same vertex position.
      SeparatorPos posAClosest = GetClosestPoint2(i, posA.GetPos());
      sep.SetVertex(0, posAClosest.GetPos());
      m_Intersections.Add(new Intersection(posAClosest, posA));


            
      //reindexes only temporary
      SeparatorPos posB = new SeparatorPos();
      posB.m_Sep = sep;
      // countMinusOne stays valid here because the insertion above went into a different
      // separator.
      posB.m_IndexToReindex = sep.GetReindex(countMinusOne);
      SeparatorPos posBClosest = GetClosestPoint2(i, posB.GetPos());
      sep.SetVertex(countMinusOne, posBClosest.GetPos());
      m_Intersections.Add(new Intersection(posBClosest, posB));
    }
  }

  /// <summary>
  /// Recursively creates nodes starting at the first intersection. Only intersections reached
  /// through neighbour links from there become nodes. It then writes each segment's end node
  /// indices.
  /// </summary>
  private void BuildGraph() {
    // This needs at least one intersection, so at least one separator must be open.
    CreateNode(m_Intersections[0]);

    for (int i = 0; i < m_Nodes.Count; ++i) {
      Node node = m_Nodes[i];

      // A node that added a segment in its own direction is that segment's From end. A node that
      // reused an existing segment reached it reversed and becomes its To end.
      for (int j = 0; j < 3; ++j) {
        if (node.m_InOriginalDirection[j]) {
          node.m_Segments[j].m_NodeIndexFrom = i;
        } else {
          node.m_Segments[j].m_NodeIndexTo = i;
        }
      }
    }
  }

  /// <summary>
  /// Builds one node with three segments leaving the junction: two run along the through separator
  /// in both directions, and one runs along the ending separator into its interior. It then
  /// recurses into the three neighbouring intersections.
  /// </summary>
  void CreateNode(Intersection insec) {
    if (insec.m_NodeCreated) {
      return;
    }

    // The flag is set before any recursion, so cycles in the junction graph end instead of
    // recursing forever.
    insec.m_NodeCreated = true;

    Node resultNode = new Node();

    Segment segmentA = new Segment();
    segmentA.m_Sep = insec.m_SepPosA.m_Sep;
    segmentA.m_IndexFrom = insec.m_SepPosA.GetIndex();

    // The A and B segments start at the same through-separator vertex and run forward and
    // backward, each ending at the nearest other intersection in that direction.
    Intersection insecA = GetClosestIntersection(insec, insec.m_SepPosA, true/*positiveDirection*/, out segmentA.m_IndexTo, out segmentA.m_ThroughLoop);

    Segment segmentB = new Segment();
    segmentB.m_Sep = insec.m_SepPosA.m_Sep;
    segmentB.m_IndexFrom = insec.m_SepPosA.GetIndex();

    Intersection insecB = GetClosestIntersection(insec, insec.m_SepPosA, false/*positiveDirection*/, out segmentB.m_IndexTo, out segmentB.m_ThroughLoop);

    Segment segmentC = new Segment();
    segmentC.m_Sep = insec.m_SepPosB.m_Sep;
    segmentC.m_IndexFrom = insec.m_SepPosB.GetIndex();
    // The ending separator's endpoint is either vertex 0, which is walked forward, or the last
    // vertex, which is walked backward, so segment C always heads into the separator.
    bool positiveDir = (segmentC.m_IndexFrom == 0);

    Intersection insecC = GetClosestIntersection(insec, insec.m_SepPosB, positiveDir, out segmentC.m_IndexTo, out segmentC.m_ThroughLoop);

    // If any direction has no reachable intersection, no node is added and no recursion happens,
    // although the intersection stays marked as created.
    if (insecA != null && insecB != null && insecC != null) {
      resultNode.m_Segments[0] = TryToAddSegment(segmentA, out resultNode.m_InOriginalDirection[0]);
      // m_IsCW decides whether B or C takes slot 1. This keeps the three slots in one rotational
      // order around every node, which the ±1 slot stepping in GenerateAreasForNode relies on.
      resultNode.m_Segments[1] = TryToAddSegment(insec.m_IsCW ? segmentB : segmentC, out resultNode.m_InOriginalDirection[1]);
      resultNode.m_Segments[2] = TryToAddSegment(insec.m_IsCW ? segmentC : segmentB, out resultNode.m_InOriginalDirection[2]);
      m_Nodes.Add(resultNode);

      CreateNode(insecA);
      CreateNode(insecB);
      CreateNode(insecC);
    }
  }

  /// <summary>
  /// The same stretch of separator is found once from each of its ends, with From and To swapped. A
  /// match on separator, swapped indices and loop flag returns the stored segment with added false,
  /// so each edge exists once and both nodes share it.
  /// </summary>
  private Segment TryToAddSegment(Segment addSeg, out bool added) {
    foreach (Segment existingSegment in m_Segments) {
      if (existingSegment.m_Sep == addSeg.m_Sep &&
          existingSegment.m_IndexFrom == addSeg.m_IndexTo &&
          existingSegment.m_IndexTo == addSeg.m_IndexFrom &&
          addSeg.m_ThroughLoop == existingSegment.m_ThroughLoop ) {
        added = false;
        return existingSegment;
      }
    }

    m_Segments.Add(addSeg);
    added = true;
    return addSeg;
  }

  /// <summary>
  /// Finds the nearest point on any edge of every separator except the ignored one, inserts it as a
  /// new vertex, and returns a handle to it. For a loop, the closing edge from the last vertex to
  /// vertex 0 is also tested.
  /// </summary>
  private SeparatorPos GetClosestPoint2(int ignoreSepIndex, Vector2 worldPos) {
    float minDistanceSqr = float.MaxValue;
    Vector2 closestPoint = new Vector2();
    Separator closestSep = null;
    int insertedAtIndex = 0;

    for (int i = 0; i < m_Separators.Count; ++i) {
      if (i == ignoreSepIndex) {
        continue;
      }

      Separator separator = m_Separators[i];

      int lastIndex = separator.GetVerticesCount() - 1;

      int firstIndexToConsider;
      Vector2 first;
      if (separator.IsLoop()) {
        firstIndexToConsider = 0;
        first = separator.GetVertex(lastIndex);
      } else {
        first = separator.GetVertex(0);
        firstIndexToConsider = 1;
      }

      for (int j = firstIndexToConsider; j <= lastIndex; ++j) {
        float paramU;
        Vector2 second = separator.GetVertex(j);
        float tempMinDistSqr = MathUtils.DistanceToSegmentSqr(worldPos, first, second - first, out paramU);
        if (tempMinDistSqr < minDistanceSqr) {
          minDistanceSqr = tempMinDistSqr;
          // paramU from DistanceToSegmentSqr places the point along the edge. Inserting at j puts
          // the new vertex between j-1 and j.
          closestPoint = first + paramU * (second - first);
          closestSep = separator;
          insertedAtIndex = j;
        }
        first = second;
      }


    }

    // InsertVertex shifts existing handles and returns a new one, so earlier SeparatorPos values
    // on this separator still resolve to their original vertices.
    return new SeparatorPos() { m_Sep = closestSep, m_IndexToReindex = closestSep.InsertVertex(insertedAtIndex, closestPoint) };
  }

  /// <summary>
  /// Returns the intersection reachable with the fewest vertex steps from sepPos along its
  /// separator in the given direction. newIndex is that intersection's vertex index there, and
  /// throughLoop tells whether the walk wraps past the loop's start.
  /// </summary>
  Intersection GetClosestIntersection(Intersection toIgnore, SeparatorPos sepPos, bool positiveDirection, out int newIndex, out bool throughLoop) {
    Intersection resultIntersection = null;
    int minDistance = int.MaxValue;
    // If every intersection is unreachable, the result is null and newIndex keeps -666.
    int outIndex = -666;
    bool throughLoop_ = false;

    foreach (Intersection intersection in m_Intersections) {
      if (intersection == toIgnore) {
        continue;
      }

      int outTargetIndex;
      bool loopTmp;
      int tempDistance = intersection.GetDistanceFrom(sepPos, positiveDirection, out outTargetIndex, out loopTmp);
      if (tempDistance < minDistance) {
        minDistance = tempDistance;
        outIndex = outTargetIndex;
        resultIntersection = intersection;
        throughLoop_ = loopTmp;
      }
    }
    newIndex = outIndex;
    throughLoop = throughLoop_;
    return resultIntersection;
  }

  void GenerateAreas() {
    for (int i = 0; i < m_Nodes.Count; ++i) {
      GenerateAreasForNode(i);
    }

    // Orientation is fixed only after all areas are collected, because AddArea's duplicate check
    // compares the normalized, unreversed node sequences.
    for (int i = 0; i < m_Areas.Count; ++i) {
      m_Areas[i].ConvertToCwOrder();
    }
  }

  /// <summary>
  /// Traces faces of the node graph. From each of the node's three slots, and turning one way (j =
  /// -1) then the other (j = +1), it follows segments from node to node until it returns to the
  /// start or 64 nodes are recorded.
  /// </summary>
  void GenerateAreasForNode(int nodeIndex) {
    const int maxSegmentsCount = 64;
    int[] nodeIndexes = new int[maxSegmentsCount];

    for (int i = 0; i < 3; ++i) {
      for (int j = -1; j < 2; j = j + 2) {
        int segmentsCount = 0;
        int currentNodeIndex = nodeIndex;
        int currentSegmentIndex = i;

        do {
          nodeIndexes[segmentsCount] = currentNodeIndex;
          ++segmentsCount;

          Node currentNode = m_Nodes[currentNodeIndex];
          // The far end of the segment depends on whether this node holds it in original
          // direction.
          currentNodeIndex = currentNode.m_InOriginalDirection[currentSegmentIndex]? currentNode.m_Segments[currentSegmentIndex].m_NodeIndexTo : currentNode.m_Segments[currentSegmentIndex].m_NodeIndexFrom;
          int indexInNextNode = m_Nodes[currentNodeIndex].GetSegmentIndex(currentNode.m_Segments[currentSegmentIndex]);
          // The next slot is the arriving segment's slot in the next node shifted by j, wrapping
          // within 0..2. Arriving in slot 2 with j = +1 gives 3, which wraps to 0; arriving in
          // slot 0 with j = -1 gives -1, which wraps to 2.
          indexInNextNode += j;
          if (indexInNextNode < 0) {
            indexInNextNode = 2;
          } else if (indexInNextNode > 2) {
            indexInNextNode = 0;
          }
          currentSegmentIndex = indexInNextNode;

        } while (currentNodeIndex != nodeIndex && segmentsCount < maxSegmentsCount);

        // A repeated node means the walk came back to some other node before the start, so the
        // sequence is not a simple face boundary and is dropped.
        bool hasDuplicitNode = false;
        int duplicitNodeIndex = -1;
        for (int index1 = 0; index1 < segmentsCount; ++index1) {
          for (int index2 = index1 + 1; index2 < segmentsCount; ++index2) {
            if (nodeIndexes[index1] == nodeIndexes[index2]) {
              hasDuplicitNode = true;
              duplicitNodeIndex = nodeIndexes[index1];
            }
          }
        }

        if (!hasDuplicitNode) {
          // The same face is traced from each of its nodes and both turn directions. AddArea
          // removes those repeats.
          if (segmentsCount > 2) {
            AddArea(nodeIndexes, segmentsCount, j);
          } else {
            //segment consists of only 2 nodes, ignoring (can't draw only 2-node area - 3 are needed)
          }
        }
      }
    }
  }

  /// <summary>
  /// Normalizes a node cycle so it starts at its smallest index and continues toward the smaller of
  /// that index's two neighbours. For example, [5, 2, 7, 3] has minimum 2 with neighbours 7 and 5;
  /// since 7 is not below 5, sign is -1 and the result is [2, 5, 3, 7].
  /// </summary>
  private void AddArea(int[] indexes, int count, int dir)
  {
    //I assume directed nodes graph don't contain any directed circle of lenght 2. This direction disjuncts borders
    //of two differnet areas (neccessary case, because not all areas are defined by clockwise triangle nodes sequence).

    int minIndex = indexes[0];
    int minIndexOf = 0;

    for (int i = 1; i < count; ++i) {
      if (indexes[i] < minIndex) {
        minIndex = indexes[i];
        minIndexOf = i;
      }
    }

    int afterThat = minIndexOf == count - 1 ? 0 : minIndexOf + 1;
    int beforeThat = minIndexOf == 0 ? count - 1 : minIndexOf - 1;
    int sign = indexes[afterThat] < indexes[beforeThat] ? 1 : -1;

    int arrayForCircleIndex = minIndexOf;
    int indexFC = 0;

    int[] normal = new int[count];

    do {
      normal[indexFC] = indexes[arrayForCircleIndex];
      ++indexFC;

      arrayForCircleIndex += sign;
      if (arrayForCircleIndex == count) {
        arrayForCircleIndex = 0;
      } else if (arrayForCircleIndex == -1) {
        arrayForCircleIndex = count - 1;
      }
    } while (arrayForCircleIndex != minIndexOf);

    //check if exists
    foreach (Area area in m_Areas) {
      if (area.IsSame(normal)) {
        return;
      }
    }

    // Reversing the list during normalization also reverses the walk direction, so the turn
    // direction j is flipped with it before deciding the orientation flag.
    dir *= sign;

    m_Areas.Add(new Area(normal, dir == 1));
  }

  /// <summary>
  /// Shoelace formula giving the signed area, positive for counterclockwise order with y up. For
  /// the square (0,0), (1,0), (1,1), (0,1) the sum is 2, so the result is 1. The same points in
  /// reverse give -1.
  /// </summary>
  float PolygonArea(List<Vector2> input) {
    float sum = 0;

    for (int i = 0; i < input.Count; ++i) {
      int j = (i + 1) % input.Count;
      sum += input[i].x * input[j].y;
      sum -= input[i].y * input[j].x;
    }

    return sum * 0.5f;
  }

  /// <summary>
  /// Returns null for polygons whose signed area is not negative, and in white-track mode also for
  /// polygons not identified as track surface. Otherwise it returns one mesh primitive with a
  /// single flat color for all vertices.
  /// </summary>
  MeshRender.MeshDef TriangulatePolygon2(List<Vector2> input, bool dbgReturnAlsoOnFail, bool onlyWhiteTrack) {
    float area = PolygonArea(input);
    MeshRender.MeshDef primitve = null;

    if (area < 0) {
      Vector2[] triangulatorInput = new Vector2[input.Count];
      for (int i = 0; i < input.Count; ++i) {
        triangulatorInput[i] = input[i];
      }

      Triangulator tri = new Triangulator(triangulatorInput);
      int[] indices = tri.Triangulate();

      TrackHolderVec.SurfaceDeterminator constraingSurfaceDeterminator = null;
      // Each triangle is tested for a surface determinator point inside it. The first hit decides
      // the color, unless debug options are allowed, in which case the loop continues and the last
      // hit wins.
      for (int i = 0; i < indices.Length; i = i + 3) {
        TrackHolderVec.SurfaceDeterminator tempConstraingSurfaceDeterminator = GetSurfaceDeterminatorForTriangle(input[indices[i + 1]], input[indices[i]], input[indices[i + 2]]);
        if (tempConstraingSurfaceDeterminator != null) {
          constraingSurfaceDeterminator = tempConstraingSurfaceDeterminator;
          if (!main.AllowDebugOptions()) {
            break;
          }
        }
      }

      if (onlyWhiteTrack && (constraingSurfaceDeterminator == null || "track" != constraingSurfaceDeterminator.m_SurfaceName)) {
        return null;
      }

      primitve = new MeshRender.MeshDef();
      primitve.SetIndices(indices);

      // Red marks an area with no determinator inside it, or, outside white-track mode, an area
      // without a match.
      Color color = Color.red;

      if (onlyWhiteTrack) {
        color = Color.white;
      } else if (constraingSurfaceDeterminator != null) {
        SurfaceType st = FindSurfaceType(constraingSurfaceDeterminator.m_SurfaceName);
        color = st.m_Color;
      }

      List<Vector3> vertices = new List<Vector3>(input.Count);
      List<Vector2> uvs = new List<Vector2>(input.Count);
      List<Color> colors = new List<Color>(input.Count);

      foreach (Vector2 v in input) {
        // Each Vector2 becomes a Vector3 with z 0. UVs are all zero because this mesh uses the
        // untextured material.
        vertices.Add(v);
        uvs.Add(new Vector2(0, 0));
        colors.Add(color);
      }

      primitve.SetVertices(vertices, uvs, colors);
    }

    return primitve;
  }

  #region defs
  /// <summary>
  /// A position on a separator stored as a reindex handle rather than a vertex index, so it follows
  /// its vertex when insertions shift the list.
  /// </summary>
  struct SeparatorPos {
    public Separator m_Sep;
    public int m_IndexToReindex;

    /// <summary>
    /// Points from the position toward its neighbour inside the separator: vertex 1 for index 0,
    /// the previous vertex for the last index. It is called only on the endpoint side of an
    /// Intersection.
    /// </summary>
    public Vector2 GetVectorFrom() {
      int mainIndex = GetIndex();
      Vector2 mainVector = m_Sep.GetVertex(mainIndex);

      int indexToTake;
      if (mainIndex == 0) {
        indexToTake = 1;
      } else if (mainIndex == m_Sep.GetVerticesCount() - 1) {
        indexToTake = GetIndex() - 1;
      } else {
        indexToTake = 1;
      }

      return m_Sep.GetVertex(indexToTake) - mainVector;
    }

    public Vector2 GetVectorFrom(bool inPositiveDir) { //will wronginformation if inPositiveDir is set wrongly
      int mainIndex = GetIndex();
      Vector2 mainVector = m_Sep.GetVertex(mainIndex);

      // Moving past either end wraps: going back from 0 gives count - 2, and going forward from
      // the last vertex gives 1, so the wrap never lands on the other end vertex.
      int indexToTake = mainIndex + (inPositiveDir ? 1 : -1);
      if (indexToTake < 0) {
        indexToTake = m_Sep.GetVerticesCount() - 2;
      } else if (indexToTake == m_Sep.GetVerticesCount()) {
        indexToTake = 1;
      }

      return m_Sep.GetVertex(indexToTake) - mainVector;
    }

    /// <summary>
    /// Counts vertex steps from sepPos to this position along their shared separator in the given
    /// direction. Example on a 20-vertex loop: from 15 to 3 going forward gives 20 - (15 - 3) = 8
    /// with throughLoop set. On an open separator that case stays unreachable (int.MaxValue), as do
    /// positions on different separators.
    /// </summary>
    public int GetDistanceFrom(SeparatorPos sepPos, bool positiveDirection, out int targetIndex, out bool throughLoop) {
      int distance = int.MaxValue;
      throughLoop = false;
      if (m_Sep == sepPos.m_Sep) {
        bool otherIndexSameOrBefore = sepPos.GetIndex() <= GetIndex();
        if (positiveDirection == otherIndexSameOrBefore) {
          distance = positiveDirection ? GetIndex() - sepPos.GetIndex() : sepPos.GetIndex() - GetIndex();
        } else {
          if (m_Sep.IsLoop()) {
            distance = m_Sep.GetVerticesCount() - (positiveDirection ? sepPos.GetIndex() - GetIndex() : GetIndex() - sepPos.GetIndex());
            throughLoop = true;
          }
        }
      }

      // targetIndex is always this position's own index, even when the distance stays unreachable.
      targetIndex = GetIndex();

      return distance;
    }

    public Vector2 GetPos() {
      return m_Sep.GetVertex(GetIndex());
    }

    public override string ToString() {
      return "<" + m_Sep.GetId() + " " + GetIndex() + ">";
    }

    public int GetIndex() {
      return m_Sep.Reindex(m_IndexToReindex);
    }
  }

  /// <summary>
  /// A junction where one separator's endpoint (B) touches another separator's inserted vertex (A).
  /// m_NodeCreated keeps CreateNode from building it twice.
  /// </summary>
  class Intersection {
    public SeparatorPos m_SepPosA;
    public SeparatorPos m_SepPosB;
    public bool m_IsCW;
    public bool m_NodeCreated;

    public Intersection(SeparatorPos sepPosA, SeparatorPos sepPosB) {
      m_NodeCreated = false;
      m_SepPosA = sepPosA;
      m_SepPosB = sepPosB;
      // Compares the direction into the ending separator with the through separator's forward and
      // backward directions, which tells on which side the ending separator leaves the junction.
      m_IsCW = MathUtils.IsTriangleCw(m_SepPosB.GetVectorFrom(), m_SepPosA.GetVectorFrom(true), m_SepPosA.GetVectorFrom(false));
    }

    /// <summary>
    /// Either side can lie on the separator being walked. A is tried first, and B only when A is
    /// unreachable.
    /// </summary>
    public int GetDistanceFrom(SeparatorPos sepPos, bool positiveDirection, out int targetIndex, out bool throughLoop) {
      int dist = m_SepPosA.GetDistanceFrom(sepPos, positiveDirection, out targetIndex, out throughLoop);
      if (dist == int.MaxValue) {
        dist = m_SepPosB.GetDistanceFrom(sepPos, positiveDirection, out targetIndex, out throughLoop);
      }

      return dist;
    }

    public Vector3 GetPos() {
      return m_SepPosA.GetPos();
    }

    public override string ToString() {
      return "<" + m_SepPosA + " " + m_SepPosB + ">";
    }
  }

  /// <summary>
  /// One graph edge along a single separator between two vertex indices. m_NodeIndexFrom and
  /// m_NodeIndexTo stay -1 until BuildGraph fills them.
  /// </summary>
  class Segment {
    public Separator m_Sep;
    public int m_IndexFrom;
    public int m_IndexTo;
    public bool m_ThroughLoop;

    public int m_NodeIndexFrom = -1;
    public int m_NodeIndexTo = -1;

    public Vector2 GetStartPoint(bool inOriginalDirection) {
      return m_Sep.GetVertex(inOriginalDirection ? m_IndexFrom : m_IndexTo);
    }

    /// <summary>
    /// Appends the edge's vertices in travel order, ends included. With m_ThroughLoop on a
    /// 10-vertex loop from 3 to 7 it adds 3, 2, 1, 0, then 9, 8, 7. If vertices 0 and 9 coincide,
    /// Area.GeneratePolygon later drops the repeat.
    /// </summary>
    public void GeneratePoints(bool originalDirection, List<Vector2> result) {
      int fromIndex, toIndex;
      if (originalDirection) {
        fromIndex = m_IndexFrom;
        toIndex = m_IndexTo;
      } else {
        fromIndex = m_IndexTo;
        toIndex = m_IndexFrom;
      }

      if (!m_ThroughLoop) {
        m_Sep.GenerateVerticesList(result, fromIndex, toIndex);
      } else {

        if (fromIndex < toIndex) {
          if (fromIndex != 0) {
            m_Sep.GenerateVerticesList(result, fromIndex, 0);
          }
          if (toIndex != m_Sep.GetVerticesCount() - 1) {
            m_Sep.GenerateVerticesList(result, m_Sep.GetVerticesCount() - 1, toIndex);
          }
        } else {
          if (fromIndex != m_Sep.GetVerticesCount() - 1) {
            m_Sep.GenerateVerticesList(result, fromIndex, m_Sep.GetVerticesCount() - 1);
          }
          if (toIndex != 0) {
            m_Sep.GenerateVerticesList(result, 0, toIndex);
          }
        }
      }
    }

    public override string ToString() {
      return "<" + m_Sep.GetId() + " " + m_IndexFrom + "-" + m_IndexTo + (m_ThroughLoop ? "throughLoop" : string.Empty) + " nodes:" + m_NodeIndexFrom + "-" + m_NodeIndexTo + ">";
    }
  }

  /// <summary>
  /// A junction with three segment slots in consistent rotational order. m_InOriginalDirection[i]
  /// tells whether the segment's From end is this node.
  /// </summary>
  class Node {
    public Segment[] m_Segments = new Segment[3];
    public bool[] m_InOriginalDirection = new bool[3];

    public int GetSegmentIndex(Segment seg) {
      for (int i = 0; i < 3; ++i) {
        if (seg == m_Segments[i]) {
          return i;
        }
      }

      // Zero is returned when the segment is not found, so a face walk then continues from slot 0.
      return 0; //hopefully better return than some exception
    }

    /// <summary>
    /// Appends the points of the first segment that leads from this node to toNodeIndex, in travel
    /// order. If none leads there, nothing is appended.
    /// </summary>
    public void GeneratePoints(List<Node> nodes, int toNodeIndex, List<Vector2> result) {
      for (int i = 0; i < 3; ++i) {
        Segment seg = m_Segments[i];
        bool seekInOriginalSense = m_InOriginalDirection[i] ? seg.m_NodeIndexTo == toNodeIndex : seg.m_NodeIndexFrom == toNodeIndex;
        if (seekInOriginalSense) {
          seg.GeneratePoints(m_InOriginalDirection[i], result);
          return;
        }
      }

      return;
    }

    /// <summary>
    /// Slot 0's start point in this node's direction is the junction vertex itself.
    /// </summary>
    public Vector2 GetPos() {
      return m_Segments[0].GetStartPoint(m_InOriginalDirection[0]);
    }

    public override string ToString() {
      return "<" +
        m_Segments[0] +
        "origDir:" + m_InOriginalDirection[0] +
        " " +
        m_Segments[1] +
        "origDir:" + m_InOriginalDirection[1] +
        " " +
        m_Segments[2] +
        "origDir:" + m_InOriginalDirection[2] +
      ">";
    }
  }

  /// <summary>
  /// A face of the node graph as a cycle of node indices. m_CwOrder tells whether the current order
  /// matches the orientation the renderer expects.
  /// </summary>
  class Area {

    public int[] m_NodesIndexes;
    private bool m_CwOrder;

    public Area(int[] nodesIndexes, bool cwOrder) {
      m_NodesIndexes = nodesIndexes;
      m_CwOrder = cwOrder;
    }

    /// <summary>
    /// This works only on sequences normalized by AddArea, since it compares element by element
    /// without rotation.
    /// </summary>
    public bool IsSame(int[] nodesIndexes) {
      if (nodesIndexes.Length == m_NodesIndexes.Length) {
        for (int i = 0; i < m_NodesIndexes.Length; ++i) {
          if (m_NodesIndexes[i] != nodesIndexes[i]) {
            return false;
          }
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Reversing the whole array flips the orientation, and the first node then moves to the end.
    /// </summary>
    public void ConvertToCwOrder() {
      if (m_CwOrder) {
        return;
      }

      m_CwOrder = true;
      int[] newArrayRefill = new int[m_NodesIndexes.Length];
      for (int i = 0; i < m_NodesIndexes.Length; ++i) {
        newArrayRefill[i] = m_NodesIndexes[m_NodesIndexes.Length - i - 1];
      }

      m_NodesIndexes = newArrayRefill;
    }

    /// <summary>
    /// Concatenates the points of each node-to-next-node segment, wrapping from last to first, and
    /// then drops points closer than duplicityMaxDist to the previously kept point. For example, P,
    /// Q, R, R, S, P: the first P matches the last P and goes, one R goes, leaving Q, R, S, P.
    /// </summary>
    public List<Vector2> GeneratePolygon(List<Node> nodes, float duplicityMaxDist) {
      List<Vector2> resultPoints = new List<Vector2>(64);

      for (int i = 0; i < m_NodesIndexes.Length; ++i) {
        int toNode = m_NodesIndexes[i == m_NodesIndexes.Length - 1 ? 0 : i + 1];
        nodes[m_NodesIndexes[i]].GeneratePoints(nodes, toNode, resultPoints);
      }

      //remove duplicit
      float duplicityMaxDistSqr = duplicityMaxDist * duplicityMaxDist;
      int index = 0;
      Vector2 last = resultPoints[resultPoints.Count - 1];
      while (index < resultPoints.Count) {
        if ((resultPoints[index] - last).sqrMagnitude < duplicityMaxDistSqr) {
          resultPoints.RemoveAt(index);
        } else {
          last = resultPoints[index];
          ++index;
        }
      }

      return resultPoints;
    }

    public override string ToString() {
      string result = "<";
      for (int i = 0; i < m_NodesIndexes.Length; ++i) {
        result += m_NodesIndexes[i].ToString() + " ";
      }

      result += ">";
      return result;
    }
  }

  class SurfaceType {
    public Color m_Color;

    public SurfaceType(Color color) {
      m_Color = color;
    }
  }

  /// <summary>
  /// A separator polyline whose vertices can be moved and inserted into while stable handles to
  /// them are kept. It also collects the special-line markers that split its drawn line into
  /// material pieces.
  /// </summary>
  class Separator {
    public class LineMaterialMarker {
      public int m_PointIndex;
      public LineMaterial m_Material;
      public bool m_IsLeft;

      public LineMaterialMarker(int pointIndex, LineMaterial material, bool isLeft) {
        m_PointIndex = pointIndex;
        m_Material = material;
        m_IsLeft = isLeft;
      }

      public override string ToString() {
        return "<ind: " + m_PointIndex + "mat:" + ((m_Material != null) ? "1" : "0") + " left:" + m_IsLeft + ">";
      }
    }

    private bool m_IsLoop;
    private TrackHolderVec.SeparatorInfo m_SepInfo;
    List<Vector2> m_Vertices;
    /// <summary>
    /// Maps each handle to its current vertex index. It starts as the identity, and every inserted
    /// vertex gets a new handle appended at the end.
    /// </summary>
    List<int> m_Reindex;
    List<LineMaterialMarker> m_LineMaterialMarkers = new List<LineMaterialMarker>();

    public Separator(bool isLoop, List<Vector2> vertices, string id, TrackHolderVec.SeparatorInfo sepInfo) {
      m_IsLoop = isLoop;
      m_Vertices = vertices;
      m_SepInfo = sepInfo;
      m_Reindex = new List<int>(m_Vertices.Count);
      for (int i = 0; i < m_Vertices.Count; ++i) {
        m_Reindex.Add(i);
      }
    }

    public bool IsLoop() {
      return m_IsLoop;
    }

    public string GetId() {
      return m_SepInfo.m_Path.GetId();
    }

    public bool IsDrawLine() {
      return m_SepInfo.m_LineTypeName != null;
    }

    public string GetLineTypeName() {
      return m_SepInfo.m_LineTypeName;
    }

    public int GetVerticesCount() {
      return m_Vertices.Count;
    }

    public Vector2 GetVertex(int index) {
      return m_Vertices[index];
    }

    public void SetVertex(int index, Vector2 pos) {
      m_Vertices[index] = pos;
    }

    /// <summary>
    /// Inclusive walk from fromVertex to toVertex, forward or backward depending on their order.
    /// When both are equal it appends a single vertex.
    /// </summary>
    public void GenerateVerticesList(List<Vector2> result, int fromVertex, int toVertex) {
      int step = fromVertex < toVertex ? 1 : -1;
      for (int i = fromVertex; i != toVertex; i += step) {
        result.Add(m_Vertices[i]);
      }

      result.Add(m_Vertices[toVertex]);
    }

    /// <summary>
    /// Example with 5 vertices and handles [0, 1, 2, 3, 4]: inserting at 2 gives [0, 1, 3, 4, 5, 2]
    /// and returns handle 5. Handle 2 now resolves to vertex 3, and handle 5 to the new vertex 2.
    /// </summary>
    public int InsertVertex(int atIndex, Vector2 pos) {
      m_Vertices.Insert(atIndex, pos);
      for (int i = 0; i < m_Reindex.Count; ++i) {
        if (m_Reindex[i] >= atIndex) {
          ++m_Reindex[i];
        }
      }

      int index = m_Reindex.Count;
      m_Reindex.Add(atIndex);
      return index;
    }

    public int Reindex(int indexToReindex) {
      return m_Reindex[indexToReindex];
    }

    /// <summary>
    /// Reverse lookup from a vertex index to its handle. It returns handle 0 when no handle points
    /// at that vertex.
    /// </summary>
    public int GetReindex(int vertexIndex) {
      for (int i = 0; i < m_Reindex.Count; ++i) {
        if (m_Reindex[i] == vertexIndex) {
          return i;
        }
      }

      return 0;
    }

    public override string ToString() {
      string result = "< " + GetId() + " verts:";
      foreach (Vector2 v in m_Vertices) {
        result += v + " ";
      }

      result += " reindex:";
      foreach (int i in m_Reindex) {
        result += i + " ";
      }

      return result;
    }

    /// <summary>
    /// Draws every edge as a width-1 line, including the closing edge for loops.
    /// </summary>
    public void DbgRender(MeshRender.MeshInitData initData, Color color) {
      int firstLoopIndex;
      Vector2 first;
      if (IsLoop()) {
        firstLoopIndex = 0;
        first = m_Vertices[m_Vertices.Count - 1];
      } else {
        firstLoopIndex = 1;
        first = m_Vertices[0];
      }

      for (int i = firstLoopIndex; i < m_Vertices.Count; ++i) {
        Vector2 second = m_Vertices[i];
        initData.AddPrimitive(new MeshRender.LineDef(first, second, 1.0f, color));
        first = second;
      }
    }

    /// <summary>
    /// distance is the true Euclidean distance, since the square root is taken only once, after the
    /// search.
    /// </summary>
    public int GetClosestPoint(Vector2 worldPos, out float distance) {
      float minSqrDistance = float.MaxValue;
      int minIndex = 0;
      for (int i = 0; i < m_Vertices.Count; ++i) {
        float sqrDist = (worldPos - m_Vertices[i]).sqrMagnitude;
        if (sqrDist < minSqrDistance) {
          minSqrDistance = sqrDist;
          minIndex = i;
        }
      }

      distance = Mathf.Sqrt(minSqrDistance);
      return minIndex;
    }

    public void AddLineMaterialMarker(int pointIndex, LineMaterial material, bool isLeft) {
      m_LineMaterialMarkers.Add(new LineMaterialMarker(pointIndex, material, isLeft));
    }

    /// <summary>
    /// Bubble sort, which keeps markers with equal point indices in their insertion order.
    /// </summary>
    public void SortLineMaterialMarkers() {
      for (int i = 0; i < m_LineMaterialMarkers.Count; ++i) {
        for (int j = 0; j < m_LineMaterialMarkers.Count - 1; ++j) {
          if (m_LineMaterialMarkers[j].m_PointIndex > m_LineMaterialMarkers[j + 1].m_PointIndex) {
            LineMaterialMarker tmpElement = m_LineMaterialMarkers[j];
            m_LineMaterialMarkers[j] = m_LineMaterialMarkers[j + 1];
            m_LineMaterialMarkers[j + 1] = tmpElement;
          }
        }
      }
    }

    public List<LineMaterialMarker> GetLineMaterialMarkers() {
      return m_LineMaterialMarkers;
    }

  }

  /// <summary>
  /// A textured line style from the config. Primitives gather in m_MeshRenderInitData until
  /// TryInitMesh turns them into one mesh.
  /// </summary>
  class LineMaterial {
    string m_TextureName;
    public float m_UvPerMeter;
    public float m_LineWidth;
    public MeshRender.MeshInitData m_MeshRenderInitData;
    public MeshRender.Mesh m_Mesh;

    public LineMaterial(string textureName, float uvPerMeter, float lineWidth) {
      m_TextureName = textureName;
      m_UvPerMeter = uvPerMeter;
      m_LineWidth = lineWidth;
    }

    public void AddPrimitiveToRender(MeshRender.I_Primitive primitite) {
      if (m_MeshRenderInitData == null) {
        m_MeshRenderInitData = new MeshRender.MeshInitData();
      }

      m_MeshRenderInitData.AddPrimitive(primitite);
    }

    /// <summary>
    /// Builds a mesh only if primitives were added since the last call, and clears the gathered
    /// data either way. A second call without new primitives therefore keeps the existing mesh.
    /// </summary>
    public void TryInitMesh(int renderOrderZcoords) {
      if (m_MeshRenderInitData != null) {
        // The texture is loaded from Resources under "Textures/" plus the configured texture name.
        Material material = new Material(Shader.Find("texAlphaVertexColorUnlitFixedPipe"));
        material.mainTexture = Resources.Load("Textures/" + m_TextureName) as Texture2D;
        m_Mesh = new MeshRender.Mesh(m_MeshRenderInitData, MeshRender.Mesh.E_Material.Custom, "AreasRenderMat" + m_TextureName, renderOrderZcoords, MeshRender.E_Layers.Default, material);
      }

      m_MeshRenderInitData = null;
    }

    public void Destroy() {
      if (m_Mesh != null) {
        m_Mesh.Destroy();
        m_Mesh = null;
      }
    }
  }

  /// <summary>
  /// Graph state built by the constructor stages. Segments are shared between the two nodes they
  /// join, and Areas hold indices into m_Nodes.
  /// </summary>
  private List<Intersection> m_Intersections = new List<Intersection>();
  private List<Segment> m_Segments = new List<Segment>();
  private List<Node> m_Nodes = new List<Node>();
  private List<Area> m_Areas = new List<Area>();

  private Dictionary<string, SurfaceType> m_Surfaces = new Dictionary<string, SurfaceType>();
  private Dictionary<string, SurfaceType> m_LineTypes = new Dictionary<string, SurfaceType>();
  private Dictionary<string, LineMaterial> m_LineMaterials = new Dictionary<string, LineMaterial>();

  private List<Separator> m_Separators;
  private List<TrackHolderVec.SurfaceDeterminator> m_SurfaceDeterminators;
  private TrackHolderVec.LinesList m_GoalLineList;
  private List<TrackHolderVec.LinesList> m_Obstacles;
  private MeshRender.Mesh m_RenderMeshTris;
  private MeshRender.Mesh m_RenderMeshLines;
  private LineMaterial m_ObstaclesMaterial;
  private LineMaterial m_FinishMaterial;

  private int m_GuiScriptEnableHandle;

  #endregion



  /// <summary>
  /// Reads the children of the first "Surfaces" element. Surface and Line entries give named
  /// colors, LineMaterial entries give texture line styles, and any other node is ignored.
  /// </summary>
  void InitSurfaceTypes(string configXML) {
    XmlDocument xmlDoc = XmlHelper.ReadXML(configXML);
    XmlNodeList surfaceElements = xmlDoc.GetElementsByTagName("Surfaces");

    XmlNodeList xmlTypes = surfaceElements[0].ChildNodes;

    foreach (XmlNode itemElement in xmlTypes) {
      switch (itemElement.Name) {
        case "Surface": {
            string nameAttrValue;
            XmlHelper.GetValueOfAttribute(itemElement, "name", out nameAttrValue, true);

            float colorR;
            XmlHelper.GetValueOfAttribute(itemElement, "r", out colorR, true);
            float colorG;
            XmlHelper.GetValueOfAttribute(itemElement, "g", out colorG, true);

            float colorB;
            XmlHelper.GetValueOfAttribute(itemElement, "b", out colorB, true);

            // Config color channels are on a 0..255 scale. For example, r = 255 and g = 128 become
            // 1.0 and about 0.502, with alpha fixed at 1.
            Color color = new Color(colorR / 255, colorG / 255, colorB / 255, 1);

            // Dictionary.Add throws on a repeated name, so each surface, line and material name
            // must be unique in the config.
            m_Surfaces.Add(nameAttrValue, new SurfaceType(color));

            break;
          }
        case "Line": {
            string nameAttrValue;
            XmlHelper.GetValueOfAttribute(itemElement, "name", out nameAttrValue, true);

            float colorR;
            XmlHelper.GetValueOfAttribute(itemElement, "r", out colorR, true);
            float colorG;
            XmlHelper.GetValueOfAttribute(itemElement, "g", out colorG, true);

            float colorB;
            XmlHelper.GetValueOfAttribute(itemElement, "b", out colorB, true);

            Color color = new Color(colorR / 255, colorG / 255, colorB / 255, 1);

            m_LineTypes.Add(nameAttrValue, new SurfaceType(color));

            break;
          }
        case "LineMaterial": {
            string nameAttrValue;
            XmlHelper.GetValueOfAttribute(itemElement, "name", out nameAttrValue, true);
            string texture;
            XmlHelper.GetValueOfAttribute(itemElement, "tex", out texture, true);
            float uvPerMeter;
            XmlHelper.GetValueOfAttribute(itemElement, "uvPerMeter", out uvPerMeter, true);
            float lineWidth;
            XmlHelper.GetValueOfAttribute(itemElement, "lineWidth", out lineWidth, true);

            m_LineMaterials.Add(nameAttrValue, new LineMaterial(texture, uvPerMeter, lineWidth));

            break;
          }
        case "#comment":
          break;
        case "#text":
          break;
        default:
  		    break;
      }
    }
  }

  /// <summary>
  /// Each of these lookups returns null for a name missing from the config.
  /// </summary>
  SurfaceType FindSurfaceType(string name) {
    SurfaceType st = null;
    if (m_Surfaces.TryGetValue(name, out st)) {
      return st;
    }

    return null;
  }

  SurfaceType FindLineType(string name) {
    SurfaceType st = null;
    if (m_LineTypes.TryGetValue(name, out st)) {
      return st;
    }

    return null;
  }

  LineMaterial FindLineMaterial(string name) {
    LineMaterial st = null;
    if (m_LineMaterials.TryGetValue(name, out st)) {
      return st;
    }

    return null;
  }

  /// <summary>
  /// Returns the first determinator whose world position lies inside the triangle, or null if none
  /// does.
  /// </summary>
  TrackHolderVec.SurfaceDeterminator GetSurfaceDeterminatorForTriangle(Vector2 a, Vector2 b, Vector2 c) {
    foreach (var surfaceDeterminator in m_SurfaceDeterminators) {
      if (MathUtils.IsPointInsideTriangle(surfaceDeterminator.m_WorldPos, a, b, c, true)) {
        return surfaceDeterminator;
      }
    }

    return null;
  }

  /// <summary>
  /// Triangulates every area into one triangle mesh. Outside white-track mode it adds the goal
  /// line, obstacles and separator lines, and finally builds meshes for every line material that
  /// collected pieces.
  /// </summary>
  private void InitRenderer(bool onlyWhiteTrack) {
    MeshRender.MeshInitData initData = new MeshRender.MeshInitData();
    for (int i = 0; i < m_Areas.Count; ++i) {
      // Points closer than 0.001 are treated as the same point, which removes the shared node
      // points between consecutive segments.
      List<Vector2> polygon = m_Areas[i].GeneratePolygon(m_Nodes, 0.001f);
      MeshRender.MeshDef tri = TriangulatePolygon2(polygon, true, onlyWhiteTrack);

      if (tri != null) {
        initData.AddPrimitive(tri);
      }
    }

    m_RenderMeshTris = new MeshRender.Mesh(initData, MeshRender.Mesh.E_Material.NoTexture, "AreasRenderTris", RenderOrderZCoords.c_TrackBackgroundTriMesh, MeshRender.E_Layers.Default, null);

    if (!onlyWhiteTrack) {
      initData = new MeshRender.MeshInitData();

      //line goal
      m_FinishMaterial = FindLineMaterial("finish");
      List<LineSegment2> lines = m_GoalLineList.GetLines();
      List<Vector3> vertices = new List<Vector3>(lines.Count + 1);
      List<Color> colors = new List<Color>(lines.Count * 2);

      //temp move backward from last point
      float linePartLengthMax = 0.5f;
      float lineLength = 0;
      Vector2 firstPointForInitMesh = new Vector2();
      // Walks back from the goal line's end to the point 0.5 before it. With three segments of
      // length 1, the point lands halfway along the last segment, and lastJ becomes 1, the last
      // segment wholly before that point.
      int j = lines.Count - 1;
      do {
        LineSegment2 line = lines[j];
        float lineSegmentLength = line.m_Dir.magnitude;
        if (lineSegmentLength + lineLength > linePartLengthMax) {
          float moveLength = (linePartLengthMax - lineLength);
          firstPointForInitMesh = lines[j].m_Pos + (1.0f - moveLength / lineSegmentLength) * lines[j].m_Dir;
          break;
        } else {
          lineLength += lineSegmentLength;
          --j;
        }
      } while (j >= 0);

      //goal positive healthy loop
      int lastJ = j - 1;
      j = 0;

      Vector2 lastPointForInitMesh = new Vector2();
      lineLength = 0;
      // The same 0.5 trim from the start. In the example, the point lies halfway along segment 0,
      // so the vertices are that point, the ends of segments 0 and 1, and the back-trimmed point:
      // 4 vertices and 6 colors, two per line piece.
      do {
        LineSegment2 line = lines[j];
        float lineSegmentLength = line.m_Dir.magnitude;
        if (lineSegmentLength + lineLength > linePartLengthMax) {
          float moveLength = (linePartLengthMax - lineLength);
          lastPointForInitMesh = lines[j].m_Pos + (moveLength / lineSegmentLength) * lines[j].m_Dir;
          break;
        } else {
          lineLength += lineSegmentLength;
          ++j;
        }
      } while (j < lines.Count);

      // If the whole goal line is not longer than 0.5, no vertices are added and the primitive
      // below is built from empty lists.
      if (j < lines.Count) {
        vertices.Add(lastPointForInitMesh);

        for (; j <= lastJ; ++j) {
          vertices.Add(lines[j].m_Pos + lines[j].m_Dir);
          colors.Add(Color.white);
          colors.Add(Color.white);
        }
        vertices.Add(firstPointForInitMesh);

        colors.Add(Color.white);
        colors.Add(Color.white);
      }

      m_FinishMaterial.AddPrimitiveToRender(new MeshRender.LinesDef(vertices, colors, m_FinishMaterial.m_LineWidth, false, MeshRender.LinesDef.E_LineType.continuous, m_FinishMaterial.m_UvPerMeter, true));
      // After this call the finish material's gathered data is cleared, so the final pass over all
      // materials does not rebuild its mesh.
      m_FinishMaterial.TryInitMesh(8);

      // obstacles
      m_ObstaclesMaterial = FindLineMaterial("obstacles");

      foreach (var obstacle in m_Obstacles) {
        List<LineSegment2> obstaclelines = obstacle.GetLines();
        List<Vector3> verticesObstacles = new List<Vector3>(obstaclelines.Count + 1);
        List<Color> colorsObst = new List<Color>(obstaclelines.Count * 2);

        //temp move backward from last point
        float linePartLengthMaxObst = 0.8f;
        float lineLengthObst = 0;
        Vector2 firstPointForInitMeshObst = new Vector2();
        int k = obstaclelines.Count - 1;
        do {
          LineSegment2 line = obstaclelines[k];
          float lineSegmentLength = line.m_Dir.magnitude;
          if (lineSegmentLength + lineLengthObst > linePartLengthMaxObst) {
            float moveLength = (linePartLengthMaxObst - lineLengthObst);
            firstPointForInitMeshObst = obstaclelines[k].m_Pos + (1.0f - moveLength / lineSegmentLength) * obstaclelines[k].m_Dir;
            break;
          } else {
            lineLengthObst += lineSegmentLength;
            --k;
          }
        } while (k >= 0);

        //goal positive healthy loop
        int lastKObst = k - 1;
        k = 0;

        Vector2 lastPointForInitMeshObst = new Vector2();
        lineLengthObst = 0;
        do {
          LineSegment2 line = obstaclelines[k];
          float lineSegmentLength = line.m_Dir.magnitude;
          if (lineSegmentLength + lineLengthObst > linePartLengthMaxObst) {
            float moveLength = (linePartLengthMaxObst - lineLengthObst);
            lastPointForInitMeshObst = obstaclelines[k].m_Pos + (moveLength / lineSegmentLength) * obstaclelines[k].m_Dir;
            break;
          } else {
            lineLengthObst += lineSegmentLength;
            ++k;
          }
        } while (k < obstaclelines.Count);

       // Unlike the goal line, an obstacle too short to trim adds no primitive at all.
       if (k < obstaclelines.Count) {
          verticesObstacles.Add(lastPointForInitMeshObst);

          for (; k <= lastKObst; ++k) {
            verticesObstacles.Add(obstaclelines[k].m_Pos + obstaclelines[k].m_Dir);
            colorsObst.Add(Color.white);
            colorsObst.Add(Color.white);
          }
          verticesObstacles.Add(firstPointForInitMeshObst);

          colorsObst.Add(Color.white);
          colorsObst.Add(Color.white);
          m_ObstaclesMaterial.AddPrimitiveToRender(new MeshRender.LinesDef(verticesObstacles, colorsObst, m_ObstaclesMaterial.m_LineWidth, false, MeshRender.LinesDef.E_LineType.continuous, m_ObstaclesMaterial.m_UvPerMeter, true));
        }
      }
      m_ObstaclesMaterial.TryInitMesh(RenderOrderZCoords.c_TrackObstacles);


      for (int i = 0; i < m_Separators.Count; ++i) {
        Separator sep = m_Separators[i];

        // Only separators with a line type get the plain colored line. Its color falls back to red
        // for a line type missing from the config.
        if (sep.IsDrawLine()) {
          int lastIndex = sep.GetVerticesCount() - 1;

          List<Vector3> verticesLine = new List<Vector3>(lastIndex + 1);
          for (int jV = 0; jV <= lastIndex; ++jV) {
            verticesLine.Add(sep.GetVertex(jV));
          }

          SurfaceType st = FindLineType(sep.GetLineTypeName());
          Color color;
          if (st != null) {
            color = FindLineType(sep.GetLineTypeName()).m_Color;
          } else {
            color = Color.red;
          }
          // Two colors per edge, matching the count used by the other line primitives.
          List<Color> colorsLine = new List<Color>(lastIndex * 2);

          for (int jC = 0; jC < lastIndex * 2; ++jC) {
            colorsLine.Add(color);
          }

          initData.AddPrimitive(new MeshRender.LinesDef(verticesLine, colorsLine, 0.7f, sep.IsLoop(), MeshRender.LinesDef.E_LineType.beginEnd, 1, false));


          //add line points with material - lines can be separated
          LineMaterial material = null;
          bool isLeft = false;
          int indexOfMarker = 0;
          List<Separator.LineMaterialMarker> markers = sep.GetLineMaterialMarkers();

          // The first piece, before the first marker, uses the last marker's material, so a loop's
          // last material continues across its start vertex.
          if (markers.Count > 0) {
            material = markers[markers.Count - 1].m_Material;
            isLeft = markers[markers.Count - 1].m_IsLeft;
          }

                    
          // Splits the separator at marker vertices. With 21 vertices and markers at 5 (X) and 12
          // (Y): 0..5 is drawn with Y, 5..12 with X, and 12..20 with Y. Pieces whose material is
          // null are skipped.
          for (int iStartPoint = 0; iStartPoint < sep.GetVerticesCount() - 1; ) {
            int endPointIndex;
            if (indexOfMarker < markers.Count) {
              endPointIndex = markers[indexOfMarker].m_PointIndex;
            } else {
              endPointIndex = sep.GetVerticesCount() - 1;
            }

            if (material != null) {
              List<Vector3> partVertices = new List<Vector3>(endPointIndex - iStartPoint + 1);
              for (int iC = iStartPoint; iC <= endPointIndex; ++iC) {
                partVertices.Add(sep.GetVertex(iC));
              }

              int partVerticesCount = endPointIndex - iStartPoint;
              List<Color> partColors = new List<Color>(partVerticesCount * 2);
              for (int jP = 0; jP < partVerticesCount * 2; ++jP) {
                partColors.Add(Color.white);
              }

              material.AddPrimitiveToRender(new MeshRender.LinesDef(partVertices, partColors, material.m_LineWidth, false, MeshRender.LinesDef.E_LineType.continuous, material.m_UvPerMeter, isLeft));
            }

            iStartPoint = endPointIndex;
            if (indexOfMarker < markers.Count) {
              material = markers[indexOfMarker].m_Material;
              isLeft = markers[indexOfMarker].m_IsLeft;
              ++indexOfMarker;
            }
          }
        }
      }

      m_RenderMeshLines = new MeshRender.Mesh(initData, MeshRender.Mesh.E_Material.Lines, "AreasRenderLines", RenderOrderZCoords.c_TrackLines, MeshRender.E_Layers.Default, null);
    }

    // This builds meshes for materials that gathered separator pieces, and the finish and obstacle
    // materials are left unchanged because their data was already cleared.
    foreach (var lineMaterial in m_LineMaterials) {
      lineMaterial.Value.TryInitMesh(RenderOrderZCoords.c_TrackLinesSpecialMaterialUnder);
    }
  }


  /// <summary>
  /// Adds a plain line through every segment start plus the last segment's end, with two colors per
  /// segment. lines must hold at least one segment, since the last one is read unconditionally.
  /// </summary>
  private void RenderLines(MeshRender.MeshInitData initData, List<LineSegment2> lines, Color color, float width) {
    int lineCount = lines.Count;
    List<Vector3> vertices = new List<Vector3>(lineCount + 1);
    for (int i = 0; i < lineCount; ++i) {
      vertices.Add(lines[i].m_Pos);
    }

    vertices.Add(lines[lineCount - 1].m_Pos + lines[lineCount - 1].m_Dir);

    List<Color> colors = new List<Color>(lineCount * 2);
    for (int i = 0; i < lineCount * 2; ++i) {
      colors.Add(color);
    }

    initData.AddPrimitive(new MeshRender.LinesDef(vertices, colors, width, false, MeshRender.LinesDef.E_LineType.beginEnd, 1, false));
  }
}
