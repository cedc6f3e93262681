/*
 * Stores a database of precomputed car trajectories together with the track names and car configs
 * they refer to, and reads or writes it as one binary blob. Load and Save walk the same layout in
 * the same order: an int32 track count and each name as an int32 length plus UTF-16 chars, then an
 * int32 car count and each IniConfig's own data, then an int32 trajectory count and each
 * Trajectory. Each Trajectory stores its track as an index into the track list, so track names are
 * only appended and lookups go through that list. PreInit prepares the database before a
 * precalculation run, and the nested CarSpecification and Trajectory types serialize themselves
 * into the same stream.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.IO;



public class DbTrajectories
{
    /// <summary>
    /// Cars the database was built for; filled by Load or replaced by PreInit, and unlike the other
    /// lists it stays null until one of those runs.
    /// </summary>
    private List<CarPhysicsCreator.IniConfig> m_Cars;

    /// <summary>
    /// A track's position in this list is the id stored in each Trajectory, so removing or
    /// reordering entries would break those ids.
    /// </summary>
    private List<string>                      m_Tracks         = new List<string>();
    private List<Trajectory>                  m_Trajectories   = new List<Trajectory>();


    /// <summary>
    /// The car list is not created here, so PreInit or Load has to run before Save or
    /// GetCarsOfCategories.
    /// </summary>
    public DbTrajectories()
    {
    }

    public DbTrajectories( string filename )
    {
        Load( filename );
    }

    public DbTrajectories( TextAsset data )
    {
        Load( data );
    }

    public void AddTrajectory( Trajectory tr )
    {
        m_Trajectories.Add( tr );
    }

    /// <summary>
    /// In OnlyRecalcTracksMode the existing database is loaded and only the trajectories of the
    /// tracks being recalculated are dropped; the track names stay, so the ids of other
    /// trajectories remain valid. In every mode the car list is then replaced by the settings'
    /// cars, discarding any loaded ones.
    /// </summary>
    public void PreInit( PrecalcSettings settings, string filename )
    {
        if (settings.OnlyRecalcTracksMode)
        {
            Load(filename);

            for (int i = 0; i < settings.TracksCount; ++i)
            {
                string t = settings.GetTrackName(i);
                RemoveAllTrajectoriesForTrack(t);
            }
        }

        int carsCount = settings.CarsCount;
        m_Cars = new List<CarPhysicsCreator.IniConfig>(carsCount);

        for (int i = 0; i < carsCount; ++i)
        {
            m_Cars.Add(settings.GetCar(i));
        }
    }

    /// <summary>
    /// filename is resolved through Resources.Load, unlike Save, which takes a file system path.
    /// </summary>
    public void Load( string filename )
    {
        TextAsset data = (TextAsset)Resources.Load( filename, typeof(TextAsset) );
        Load(data);
    }

    public void Load( TextAsset at )
    {
		// Every value is read with BitConverter in the machine's byte order, the same order Save
		// writes.
		Stream stream = new MemoryStream( at.bytes );

        // Tracks 
        int tracksCount = 0;
        byte[] temp;
        // GetBytes of a zero int only gives a 4-byte buffer to read the count into; the value
        // itself is unused.
        temp = BitConverter.GetBytes(tracksCount);
        stream.Read(temp, 0, temp.Length);
        
        tracksCount = BitConverter.ToInt32(temp, 0);
        m_Tracks = new List<string>(tracksCount);

        for (int i = 0; i < tracksCount; ++i)
        {
            int strLen = 0;
            temp = BitConverter.GetBytes(strLen);
            stream.Read(temp, 0, temp.Length);
            strLen = BitConverter.ToInt32(temp, 0);
            // Names are stored as raw UTF-16 code units, two bytes per char; e.g. length 5 reads
            // 10 bytes, which BlockCopy turns back into 5 chars.
            temp = new byte[strLen * 2];
            stream.Read(temp, 0, temp.Length);

            char[] charTemp = new char[strLen];
            Buffer.BlockCopy(temp, 0, charTemp, 0, temp.Length);

            m_Tracks.Add( new string( charTemp ) );
        }

        // Cars
        int carsCount = 0;
        temp = BitConverter.GetBytes(carsCount);
        stream.Read(temp, 0, temp.Length);

        carsCount = BitConverter.ToInt32(temp, 0);
        m_Cars = new List<CarPhysicsCreator.IniConfig>(carsCount);

        for (int i = 0; i < carsCount; ++i)
        {
            // Each IniConfig reads its own fields from the stream, so it must consume exactly what
            // its Save wrote for the trajectories that follow to line up.
            m_Cars.Add(new CarPhysicsCreator.IniConfig(stream));
        }
        
        
        // trajectories
		int trajCount = 0;
        temp = BitConverter.GetBytes(trajCount);
        stream.Read(temp, 0, temp.Length);
           
        trajCount = BitConverter.ToInt32(temp, 0);
		m_Trajectories = new List< Trajectory > (trajCount);

        for( int i = 0; i < trajCount; ++i )
        {
            Trajectory tr = new Trajectory(stream);
            m_Trajectories.Add( tr );
        }


        stream.Close();
    }
    
    /// <summary>
    /// Writes the same three sections Load reads, in the same order; FileMode.Create overwrites any
    /// existing file. A change here has to be mirrored in Load and in the nested Save and Load
    /// methods.
    /// </summary>
    public void Save( string filename )
    {
        FileStream stream = new FileStream(filename, FileMode.Create);

        // Tracks
        byte[] temp;
        temp = BitConverter.GetBytes(m_Tracks.Count);
        stream.Write(temp, 0, temp.Length);

        foreach (string t in m_Tracks)
        {
            temp = BitConverter.GetBytes(t.Length);
            stream.Write(temp, 0, temp.Length);
            
            temp = new byte[t.Length * 2];
            Buffer.BlockCopy( t.ToCharArray(), 0, temp, 0, temp.Length );
            stream.Write(temp, 0, temp.Length);
        }

        // Cars
        temp = BitConverter.GetBytes(m_Cars.Count);
        stream.Write(temp, 0, temp.Length);

        foreach (CarPhysicsCreator.IniConfig c in m_Cars)
        {
            c.Save(stream);
        }


        // Trajectories
        temp = BitConverter.GetBytes(m_Trajectories.Count);
        stream.Write(temp, 0, temp.Length);
     
        foreach (Trajectory t in m_Trajectories)
        {
            t.Save(stream);
        }
        

        stream.Close();
    }


	/// <summary>
	/// Returns the index of the name, appending it first if absent; appending leaves existing ids
	/// unchanged. Example: with tracks [A, B], asking for C adds it and returns 2.
	/// </summary>
	public short GetTrackIdAddIfNotThere( string trackName )
	{
		short trId = GetTrackId( trackName );

		if( trId < 0 )
		{
			m_Tracks.Add( trackName );
			trId = (short)(m_Tracks.Count-1);
		}

		return trId;
	}

	/// <summary>
	/// Linear search with string Equals; -1 means absent. The index is a short because Trajectory
	/// stores track ids as shorts.
	/// </summary>
	public short GetTrackId( string trackName )
	{
		for( short i=0; i < m_Tracks.Count; ++i ) 
		{
			if( m_Tracks[i].Equals(trackName) )
			{
				return i;
			}
		}

		return -1;
	}
	

    public int GetTracksCount()
    {
        return m_Tracks.Count;
    }

    public string GetTrack( int index )
    {
        return m_Tracks[ index ];
    }
    
	public int GetTrajectoriesCount()
	{
		return m_Trajectories.Count;
	}
	
	public Trajectory GetTrajectory( int index )
	{
		return m_Trajectories[ index ];
	}

    /// <summary>
    /// Filters all trajectories by track, optional start position and car config. A negative
    /// startPosIndex matches any start position. An unknown track name yields -1, which only
    /// matches trajectories whose stored id is -1. The car test relies on how IniConfig defines
    /// Equals.
    /// </summary>
    public List<Trajectory> GetTrajectoriesFor( string trackName, CarPhysicsCreator.IniConfig carCfg, int startPosIndex )
    {
        List<Trajectory> trajsForTrack = new List<Trajectory>();
        int trackIndex = GetTrackIndex(trackName);
        
        foreach( Trajectory t in m_Trajectories )
        {
            if (t.GetTrackId() == trackIndex)
            {
                if( startPosIndex < 0 ||  t.GetStartPosIndex() == startPosIndex )
                {
                    if( t.GetCarSpecification().m_CarConfig.Equals(carCfg) ) 
                    {
                        trajsForTrack.Add(t);
                    }
                }
            }
        }

        return trajsForTrack;
    }

    /// <summary>
    /// Each char of carCategories is one category, compared with the first char of each car's
    /// m_CarFolder; e.g. "AC" keeps cars whose folder starts with 'A' or 'C'. The break adds a car
    /// at most once, and an empty carCategories returns an empty list.
    /// </summary>
    public List<CarPhysicsCreator.IniConfig> GetCarsOfCategories(string carCategories)
    {
        List<CarPhysicsCreator.IniConfig> cars = new List<CarPhysicsCreator.IniConfig>(16);
        int carCategoriesCount = carCategories.Length;

        foreach (CarPhysicsCreator.IniConfig c in m_Cars)
        {
            char carCategory = c.m_CarFolder[0];

            for( int i=0; i < carCategoriesCount; ++i ) 
            {
                if (carCategories[i] == carCategory)
                {
                    cars.Add(c);
                    break;
                }
            }
        }

        return cars;
    }

    /// <summary>
    /// Same search as GetTrackId but returns an int and compares with ==; both give the first
    /// matching position.
    /// </summary>
    int GetTrackIndex(string trackName)
    {
        int trackIndex = - 1;
        for (int i = 0; i < m_Tracks.Count; ++i)
        {
            if (m_Tracks[i] == trackName)
            {
                trackIndex = i;
                break;
            }
        }

        return trackIndex;
    }

    void RemoveAllTrajectoriesForTrack(string trackName)
    {
        int trackIndex = GetTrackIndex(trackName);
        int trRemovedCount = 0;

        if (trackIndex >= 0)
        {
            int i = 0;
            // i advances only when nothing is removed, because RemoveAt shifts the next trajectory
            // into slot i; e.g. with ids [2, 2, 5] and track 2, both removals happen at i = 0.
            while (i < m_Trajectories.Count)
            {
                if (m_Trajectories[i].GetTrackId() == trackIndex)
                {
                    m_Trajectories.RemoveAt(i);
                    ++trRemovedCount;
                }
                else
                {
                    ++i;
                }
            }
        }
    }


	/// <summary>
	/// Car config plus the AI definition string used for a drive; stored inside each Trajectory.
	/// </summary>
	public class CarSpecification 
	{
		public CarPhysicsCreator.IniConfig	m_CarConfig;
        public string                       m_AiDef;


		public CarSpecification()
		{
		}
		
		public CarSpecification( Stream stream )
		{
			Load( stream );
		}

		
		/// <summary>
		/// Car config first, then m_AiDef as an int32 length and UTF-16 chars; Load reads them back
		/// in this order.
		/// </summary>
		public void Save( Stream stream )
		{
            m_CarConfig.Save(stream);
            
            byte[] temp;

            temp = BitConverter.GetBytes(m_AiDef.Length);
            stream.Write(temp, 0, temp.Length);

            temp = new byte[m_AiDef.Length * 2];
            Buffer.BlockCopy(m_AiDef.ToCharArray(), 0, temp, 0, temp.Length);
            stream.Write(temp, 0, temp.Length);
        }

        public void Load(Stream stream)
        {
            m_CarConfig = new CarPhysicsCreator.IniConfig(stream);

            int strLen = 0;
            byte[] temp;
            temp = BitConverter.GetBytes(strLen);
            stream.Read(temp, 0, temp.Length);
            strLen = BitConverter.ToInt32(temp, 0);
            temp = new byte[strLen * 2];
            stream.Read(temp, 0, temp.Length);

            char[] charTemp = new char[strLen];
            Buffer.BlockCopy(temp, 0, charTemp, 0, temp.Length);

            m_AiDef = new string(charTemp);
        }


        /// <summary>
        /// Builds a label from the config's string form and the part of m_AiDef after its last '/'.
        /// Example: "x/y/fast" stops the backward scan at i = 3 and copies 8-1-3 = 4 chars from
        /// index 4, giving "fast". Without a '/', i ends at -1 and the whole string is kept.
        /// </summary>
        public string GetDescription()
        {
            char[] ch = m_AiDef.ToCharArray();
            int i = ch.Length - 1;
            for (; i >= 0 ; --i)
            {
                if (ch[i] == '/')
                {
                    break;
                }
            }

            char[] shorterAiDef = new char[ch.Length - 1 - i];
            m_AiDef.CopyTo(i + 1, shorterAiDef, 0, ch.Length - 1 - i);

            return m_CarConfig + "-" + new string(shorterAiDef);
        }
	}

   
    
    /// <summary>
    /// One recorded drive: track id, start slot, finish time, the car used, and one move per step
    /// of c_StepTime seconds.
    /// </summary>
    public class Trajectory
    {
		/// <summary>
		/// Render and GetSpeedAtTime convert race time to move indices with this step length.
		/// </summary>
		private const	float	c_StepTime = 1.0f;

		private short			m_TrackId;
		private short			m_StartPosIndex;
        /// <summary>
        /// Finish time in seconds; the last step may be shorter than c_StepTime, and Render uses
        /// this value to scale it.
        /// </summary>
        private float           m_ResultTime;
        private CarSpecification m_CarSpec;


        /// <summary>
        /// A sampled position with the accel and steer coefficients of that step; serialized as
        /// four floats, 16 bytes.
        /// </summary>
        public struct S_Move
        {
            public readonly Vector2     m_Pos;
            public readonly NextMoveShape.S_Coefs m_Coefs;

            public S_Move(Vector2 pos, NextMoveShape.S_Coefs coef)
            {
                m_Pos = pos;
                m_Coefs = coef;
            }
        }

		private List< S_Move >	m_Moves;


        public Trajectory(short trackId, short startPosIndex, CarSpecification carSpec)
        {
			m_TrackId = trackId;
			m_StartPosIndex = startPosIndex;
            m_CarSpec = carSpec;
			m_Moves = new List< S_Move >( 16 );
        }
		
		public Trajectory( Stream stream )
		{
			Load( stream );
		}


        public void SetResultTime(float time)
        {
            m_ResultTime = time;
        }
        

		public void AddPos( Vector2 pos, NextMoveShape.S_Coefs coef )
		{
			m_Moves.Add( new S_Move( pos, coef ) );
		}

        public void AddPos( S_Move move )
        {
            m_Moves.Add(move);
        }


        /// <summary>
        /// Draws each segment between consecutive positions, a short tick across its end point, and
        /// one circle of radius 3 where the car is at timeInRace. Segment s covers race time from
        /// s-1 to s.
        /// </summary>
        public void Render( RenderHelper renderHelper, Color color, float timeInRace )
        {
			float accumulatedTime = 0.0f;

            if( m_Moves.Count > 1 )
            {
                for( int s = 1; s < m_Moves.Count; ++s )
                {
                    Vector3 p0 = new Vector3(m_Moves[s-1].m_Pos.x, m_Moves[s-1].m_Pos.y, 0.0f);
                    Vector3 p1 = new Vector3(m_Moves[s].m_Pos.x, m_Moves[s].m_Pos.y, 0.0f);
                    renderHelper.AddLine( p0, p1, color );

                    // The segment direction rotated 90 degrees; normalized and halved, it gives a
                    // tick of total length 1 centered on p1.
                    Vector3 diff = new Vector3(m_Moves[s-1].m_Pos.y - m_Moves[s].m_Pos.y
                                             , m_Moves[s].m_Pos.x - m_Moves[s-1].m_Pos.x
                                             , 0.0f);
                    diff.Normalize();
                    diff *= 0.5f;
                    renderHelper.AddLine( p1+diff, p1-diff, color );
					accumulatedTime += c_StepTime;

					if( timeInRace < accumulatedTime )
					{
						float t;
						if( s + 1 != m_Moves.Count )
						{
							// Fraction along a full step; e.g. timeInRace 2.4 first falls below
							// accumulatedTime at s = 3, so t = 2.4+1-3 = 0.4, 40% of the way from
							// move 2 to move 3.
							t = timeInRace + c_StepTime - accumulatedTime;
						}
						else
						{
							// The last step runs only up to m_ResultTime, so t is scaled by its
							// real length; e.g. 5 moves and result 3.5 give lastStepTime 0.5, and
							// timeInRace 3.25 gives t = 0.25/0.5 = 0.5.
							float lastStepTime = m_ResultTime - (accumulatedTime - c_StepTime);
							t = timeInRace - (accumulatedTime - c_StepTime);
							t /= lastStepTime;
						}

						Vector3 pos = p0 * (1.0f - t) + p1 * t;
						renderHelper.AddEllipseXY( new Ellipse(pos, new Vector3(1.0f, 0.0f, 0.0f)
							, 3.0f, 3.0f ), color, 8 );
						
						// Raising timeInRace past any later accumulatedTime stops the circle from
						// being drawn again while the loop finishes the remaining segments.
						timeInRace = float.MaxValue;
					}
                }
            }
        }

		/// <summary>
		/// Speed is the length of the step containing timeInRace divided by c_StepTime; e.g. 2.7
		/// uses moves 2 and 3. At or after the finish time it returns 0.
		/// </summary>
		public float GetSpeedAtTime(float timeInRace)
		{
			if (timeInRace >= m_ResultTime)
			{
				return 0.0f;
			}

			int posIndex = (int)(timeInRace / c_StepTime);
			return (m_Moves[posIndex].m_Pos - m_Moves[posIndex + 1].m_Pos).magnitude / c_StepTime;
		}
		
		/// <summary>
		/// Header as short, short and float (8 bytes), then the car specification, then an int32
		/// move count and four floats per move; Load expects exactly this order.
		/// </summary>
		public void Save( Stream stream )
		{
            byte[] temp;

            temp = BitConverter.GetBytes(m_TrackId);
            stream.Write(temp, 0, temp.Length);

            temp = BitConverter.GetBytes(m_StartPosIndex);
            stream.Write(temp, 0, temp.Length);

            temp = BitConverter.GetBytes(m_ResultTime);
            stream.Write(temp, 0, temp.Length);

            m_CarSpec.Save(stream);

            temp = BitConverter.GetBytes(m_Moves.Count);
            stream.Write(temp, 0, temp.Length);


            foreach (S_Move m in m_Moves)
            {
                temp = BitConverter.GetBytes(m.m_Pos.x);
                stream.Write(temp, 0, temp.Length);

                temp = BitConverter.GetBytes(m.m_Pos.y);
                stream.Write(temp, 0, temp.Length);

                temp = BitConverter.GetBytes(m.m_Coefs.m_Accel);
                stream.Write(temp, 0, temp.Length);

                temp = BitConverter.GetBytes(m.m_Coefs.m_Steer);
                stream.Write(temp, 0, temp.Length);
            }
		}

        public void Load(Stream stream)
        {
            byte[] temp;
            // GetBytes on the current field only sizes the buffer: 2 bytes for a short, 4 for the
            // float below.
            temp = BitConverter.GetBytes(m_TrackId);
            stream.Read(temp, 0, temp.Length);
            m_TrackId = BitConverter.ToInt16(temp, 0);

            temp = BitConverter.GetBytes(m_StartPosIndex);
            stream.Read(temp, 0, temp.Length);
            m_StartPosIndex = BitConverter.ToInt16(temp, 0);

            temp = BitConverter.GetBytes(m_ResultTime);
            stream.Read(temp, 0, temp.Length);
            m_ResultTime = BitConverter.ToSingle(temp, 0);

            m_CarSpec = new CarSpecification(stream);

            int movesCount = 0;
            temp = BitConverter.GetBytes(movesCount);
            stream.Read(temp, 0, temp.Length);
            movesCount = BitConverter.ToInt32(temp, 0);
            m_Moves = new List<S_Move>(movesCount);

            // All moves are read in one block of four 4-byte floats each; e.g. 10 moves read 160
            // bytes.
            temp = new byte[4 * movesCount * 4];
            stream.Read(temp, 0, temp.Length);
            Vector2 tempVec2 = new Vector2();
            NextMoveShape.S_Coefs tempCoef = new NextMoveShape.S_Coefs();

            int index = 0;
            for (int i = 0; i < movesCount; ++i)
            {
                
                tempVec2.x = BitConverter.ToSingle(temp, index);
                index += BitConverter.GetBytes(tempVec2.x).Length;

                tempVec2.y = BitConverter.ToSingle(temp, index);
                index += BitConverter.GetBytes(tempVec2.y).Length;

                tempCoef.m_Accel = BitConverter.ToSingle(temp, index);
                index += BitConverter.GetBytes(tempCoef.m_Accel).Length;

                tempCoef.m_Steer = BitConverter.ToSingle(temp, index);
                index += BitConverter.GetBytes(tempCoef.m_Steer).Length;

                m_Moves.Add(new S_Move(tempVec2, tempCoef));
            }
        }
        
        
        /// <summary>
        /// Reports whether the path crosses itself: each segment ending at move j, from j = 4 on,
        /// is tested against every later segment that shares no endpoint with it (k &gt;= j+2). The
        /// first crossing sets info to the step pair and returns false; otherwise info is null.
        /// </summary>
        public bool DbgExecuteTest( out string info )
        {
            int movesCount = m_Moves.Count;
            int skipCount = 4;

            for( int j = skipCount; j < movesCount; ++j )
            {
                Vector2 p0 = m_Moves[j-1].m_Pos;
                Vector2 p1 = m_Moves[j].m_Pos;

                for( int k = j+2; k < movesCount; ++k )
                {
                    Vector2 t0 = m_Moves[k-1].m_Pos;
                    Vector2 t1 = m_Moves[k].m_Pos;

                    Vector2 intersection;
                    if( MathUtils.LineLineIntersects( p0, p1, t0, t1, out intersection ) == MathUtils.E_LineLineIntersectResult.Intersection )
                    {
                        info = "Loop detected, steps " + j + " vs " + k;
                        return false;
                    }
                }
            }

            info = null;
            return true;
        }

		public short GetTrackId() { return m_TrackId; }
		public short GetStartPosIndex() { return m_StartPosIndex; }
		public float GetResultTime() { return m_ResultTime; }

		public CarSpecification GetCarSpecification() { return m_CarSpec; }
		
		public int GetPositionsCount() { return m_Moves.Count; }
        public Vector2 GetPosition( int index ) { return m_Moves[index].m_Pos; }

        public Vector2 GetPosition(int index, out NextMoveShape.S_Coefs coefs)
        {
            coefs = m_Moves[index].m_Coefs;
            return m_Moves[index].m_Pos; 
        }
	}
}
