using System.Collections.Generic;
using UnityEngine;

// This object is used during the garage optimised path generation in order to
// remember position and directions that led to a crash. This way not only we don't 
// replay similar untenable moves but generally we muse relieve a lot of computational
// stress if we don't allow the variable stepping for those cases where there isn't
// a straight way out
// As a form of optimisation, in case we didn't find a similar move in our list and we add 
// a new one, we'll increment the parameter for the move: for every speed limit. *2 for 
// every speed speed limit doubled. This way we don't send to crash at 15m/s the car 
// nor we just increment limit at ever 0.5m so we don't miss a smooth way out of shit

public class InvalidMoves
{
  /// <summary>
  /// The speed limit is a percentage: 10 becomes 1.1, so speed ratios between 1/1.1 and 1.1 count
  /// as similar.
  /// </summary>
  public InvalidMoves( float similarPosLimit, float similarAngleAcosLimit, float similarSpeedPercLimit )
  {
    m_SimilarPosLimit         = similarPosLimit;
    m_SimilarAngleAcosLimit   = similarAngleAcosLimit;
    m_SimilarSpeedPercLimit   = 1.0f + 0.01f * similarSpeedPercLimit;
    // Pre-filled with nulls so buckets can be indexed directly. Size is 20 * 20 * 10 = 4000.
    m_HashTable               = new List< C_HashItem >( c_HashTableSize );
    for ( int i = 0; i < c_HashTableSize; ++i )
      m_HashTable.Add( null );
  }


  /// <summary>
  /// Only the bucket the move hashes to is searched. Similar moves just across a cell or
  /// angle-slice border are not found.
  /// </summary>
  public bool FindSimilar( Vector2 pos, Vector2 dir )
  {
    bool similarFound = false;

    C_Move move       = new C_Move( pos, dir );
    uint   key        = move.CalculateHash();

    C_HashItem hashItem = m_HashTable[ (int) key ];

    if ( hashItem != null )
    {
      for ( int i = 0; i < hashItem.m_Moves.Count; ++i )
        if ( AreSimilarMoves( move, hashItem.m_Moves[i] ) )
        {
          similarFound = true;
          break;
        }
    }

    if ( similarFound )
      m_SimilarFound++;
    else
      m_SimilarNotFound++;

    return similarFound;
  }


  public void Add( Vector2 pos, Vector2 dir )
  {
    C_Move move    = new C_Move( pos, dir );
    uint   key     = move.CalculateHash();

    C_HashItem hashItem = m_HashTable[ (int) key ];
    if ( hashItem == null )
    {
      m_AddedHashItemsCount++;
      hashItem = new C_HashItem();
      m_HashTable[ (int) key ] = hashItem;
    }

    hashItem.m_Moves.Add( move );
    m_AddedCount++;
  }


  private bool AreSimilarMoves( C_Move a, C_Move b)
  {
    bool areSimilar = false;
    if ( Mathf.Abs( a.m_Pos.x - b.m_Pos.x ) < m_SimilarPosLimit )
      if ( Mathf.Abs( a.m_Pos.y - b.m_Pos.y ) < m_SimilarPosLimit )
      {
        // Both directions are unit length, so the dot is the angle's cosine. The limit is a cosine
        // too, e.g. 0.98 is about 11 degrees.
        float cosAngl = Vector2.Dot( a.m_DirNormalized, b.m_DirNormalized );
        if ( cosAngl > m_SimilarAngleAcosLimit )
        {
          // The speed ratio is tested in both directions, so argument order does not matter.
          float powerPerc = a.m_Speed / b.m_Speed;
          if ( powerPerc < m_SimilarSpeedPercLimit && powerPerc > 1.0f / m_SimilarSpeedPercLimit )
          {
            areSimilar = true;
          }
        }
      }

    return areSimilar;
  }


  class C_Move
  {
    public readonly Vector2 m_Pos;
    public readonly Vector2 m_DirNormalized;
    public readonly float   m_Speed;

    public C_Move( Vector2 pos, Vector2 dir)
    {
      m_Pos    = pos;
      m_Speed  = dir.magnitude;
      // dir must be non-zero; its length is the speed.
      m_DirNormalized = dir / m_Speed;
    }

    // hashing position is fixed - is free hand drawing and one pixel resolution is more than enough
    // (or maybe more, we'll see what works)
    public uint CalculateHash()
    {
      // Positions fall in 3-unit cells that wrap every 20 cells (60 units), so far-apart points
      // can share a bucket, e.g. x = 65 gives cell 21 and then 1.
      uint xMod = (uint) ( (int)( m_Pos.x / c_ForHashStepPos ) % c_ForHashCountPos );
      uint yMod = (uint) ( (int)( m_Pos.y / c_ForHashStepPos ) % c_ForHashCountPos );
      // Hashing the angle is not trivial: I can't use acos to be fast so I'll need to 
      // blatantly hardcode here - this might be a bad idea because this code will need 
      // to be changed if the acosLimit parameter will be altered
      // anyway - 1 + dotProduct goes from 0 to 2 - I'll create 10 slices
      uint   directionHash = (uint) ( 4.9f * ( 1.0f + Vector2.Dot(m_DirNormalized, new Vector2(1.0f, 0.0f)) ) );

      // all terms must be in 0-n range and then scaled
      uint   retHash = xMod + c_ForHashCountPos * yMod + c_ForHashCountPos * c_ForHashCountPos * directionHash;

      // Key = x + 20 * y + 400 * direction slice (slices 0-9). For example, x 3, y 5, slice 7
      // gives 3 + 100 + 2800 = 2903. For non-negative positions it stays below 4000.
      return retHash;
    }
  }


  class C_HashItem
  {                                                         
    public List< C_Move > m_Moves;


    public C_HashItem()
    {
      m_Moves = new List< C_Move >( 2 );
    }
  }

  private readonly float m_SimilarPosLimit;
  private readonly float m_SimilarAngleAcosLimit;
  private readonly float m_SimilarSpeedPercLimit;

  private const float    c_ForHashStepPos  = 3.0f;
  private const int      c_ForHashCountPos = 20;      // if any number smaller or equal to 0.5 * 20 = 10, then nothing will work

  private const float    c_ForHashCountAngle = 10.0f;

  private List< C_HashItem > m_HashTable;
  private const int      c_HashTableSize = c_ForHashCountPos * c_ForHashCountPos * (int)c_ForHashCountAngle;

  private int m_DbgCounter;

  /// <summary>
  /// Statistics only; no logic reads these counters.
  /// </summary>
  private int m_AddedCount;
  private int m_AddedHashItemsCount;

  private int m_SimilarFound;
  private int m_SimilarNotFound;

}
