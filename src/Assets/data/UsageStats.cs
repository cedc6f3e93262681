/*
 * Queues gameplay usage records, keeps them in a file under the persistent data path and uploads
 * them one at a time. AddRecord gives each record an id through RecordsHolder and saves the whole
 * queue. Update, driven by Updater, sends the oldest record through OnlineSystems and polls the
 * result on later frames. On Done it removes that record by its id and saves again, while any
 * other final state waits c_RetryInterval seconds before the next try. The queue is loaded when
 * the single instance is constructed, so records left from an earlier run are sent first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

public class UsageStats : Updater.I_ToUpdate
{
    [Serializable]
    public class Record
    {
        public readonly string	m_EventId;
        public readonly string	m_UserName;
        public readonly string	m_Car;
        public readonly int	m_UserExp;
        public readonly int	m_UserMoney;
        public readonly int	m_Result;
        public readonly float	m_Time;
        public readonly int	m_Position;
        /// <summary>
        /// Not readonly, because RecordsHolder.Add sets it after construction, and it is the value
        /// RemoveRecord matches on.
        /// </summary>
        public int	m_UniqueId;

        public enum E_Result
        {
            Finished,
            Restarted,
            Exited,
        }

        public Record( string eventId, string userName, string car, int userExp, int userMoney, E_Result result, float time = -1f, int position = -1 )
        {
            m_EventId   = eventId;
            m_UserName  = userName;
            m_Car       = car;
            m_UserExp   = userExp;
            m_UserMoney = userMoney;
            // Stored as an int, so both the form and the saved file carry the enum's ordinal:
            // Finished 0, Restarted 1, Exited 2.
            m_Result    = (int)result;
            m_Time      = time;
            m_Position  = position;
        }

        public void SetUniqueId( int id )
        {
            m_UniqueId = id;
        }

        public override string ToString()
        {
            return "[" + m_EventId + " / " + m_UserName + " / " + m_Car + " exp:" + m_UserExp + " money:" + m_UserMoney + " res:" + m_Result + " time:" + m_Time.ToString( "0.00" ) + " pos: " + m_Position + " uid:" + m_UniqueId;
        }

        public void AddFieldsToWWWForm( WWWForm form )
        {
            form.AddField( "eventId",   m_EventId );
            form.AddField( "userName",  m_UserName );
            form.AddField( "car",       m_Car );
            form.AddField( "userExp",   m_UserExp );
            form.AddField( "userMoney", m_UserMoney );
            form.AddField( "result",	m_Result );

            // Sent as hundredths, truncated toward zero: 12.345 s becomes 1234, and the default of
            // -1 becomes -100.
            int timeOut = (int)( m_Time * 100 );
            form.AddField( "time",      timeOut );
            form.AddField( "pos",       m_Position );
            // Each upload is tagged with the stats format version.
            form.AddField( "ver",		c_UsageStatsVersion );
        }
    }

    [Serializable]
    private class RecordsHolder
    {
        public RecordsHolder()
        {
        }

        public void Add( Record rec )
        {
            // Ids count up from 1, and the counter is serialized along with the list, so ids stay
            // unique across saves and loads.
            rec.SetUniqueId( m_NextRecordUniqueId++ );
            m_Records.Add( rec );
        }

        public Record GetRecToUpload()
        {
            // The queue is first in, first out: the oldest record is offered first, and null comes
            // back when the queue is empty.
            if ( 0 < m_Records.Count )
            {
                return m_Records[ 0 ];
            }
            return null;
        }

        /// <summary>
        /// Matches by id rather than by index because records may be added while an upload is in
        /// flight. An unknown id removes nothing.
        /// </summary>
        public void RemoveRecord( int uniqueId )
        {
            for ( int i = 0; i < m_Records.Count; i++ )
            {
                if ( m_Records[ i ].m_UniqueId == uniqueId )
                {
                    m_Records.RemoveAt( i );
                    break;
                }
            }
        }

        public void Save()
        {
            var tempStream = new System.IO.MemoryStream();
            var binaryFormatter = new BinaryFormatter();
            binaryFormatter.Serialize( tempStream, this );
            tempStream.Seek( 0, System.IO.SeekOrigin.Begin );
            int arrayLen = (int)tempStream.Length;
            byte[] byteArray = new byte[ arrayLen ];
            tempStream.Read( byteArray, 0, arrayLen );
            tempStream.Close();

            // Each byte is shifted by 13 + i + i % 23, modulo 256, and Load undoes the shift. For
            // example, at i = 30 the shift is 50, so a byte of 220 is stored as 14.
            for ( int i = 0; i < arrayLen; i++ )
            {
                int val = byteArray[ i ];
                val += 13 + i + ( i % 23 );
                byteArray[ i ] = (byte)( val % 256 );
            }

            // FileMode.Create truncates any existing file, so the file holds the whole current
            // queue after each save.
            Stream fileStream = System.IO.File.Open( Application.persistentDataPath + c_SaveFileName, System.IO.FileMode.Create );
            try { fileStream.Write( byteArray, 0, arrayLen ); } finally { fileStream.Close(); }
        }

        public static RecordsHolder Load()
        {
            RecordsHolder res = null;
            string fileName = Application.persistentDataPath + c_SaveFileName;
            // A missing file yields an empty holder.
            if ( true == File.Exists( fileName ) )
            {
                Stream fileStream = System.IO.File.Open( fileName, System.IO.FileMode.Open );
                int arrayLen = (int)fileStream.Length;
                byte[] byteArray = new byte[ arrayLen ];
                try { fileStream.Read( byteArray, 0, arrayLen ); } finally { fileStream.Close(); }

                for ( int i = 0; i < arrayLen; i++ )
                {
                    int val = byteArray[ i ];
                    val -= 13 + i + ( i % 23 );
                    // Adding a multiple of 256 leaves the resulting byte unchanged; it only raises
                    // val before the remainder is taken.
                    val += ( arrayLen / 256 ) * 2 * 256;
                    byteArray[ i ] = (byte)( val % 256 );
                }

                Stream tempStream = new MemoryStream();
                tempStream.Write( byteArray, 0, arrayLen );
                tempStream.Seek( 0, SeekOrigin.Begin );
                var binaryFormatter = new BinaryFormatter();
                // The binder limits what the formatter may create to the four record types. Any
                // other type throws SerializationException, which the catch below turns into an
                // empty holder.
                binaryFormatter.Binder = new RecordsBinder();
                // a save cut short or spoilt (a crash while it was written) starts fresh records
                try { res = (RecordsHolder)binaryFormatter.Deserialize( tempStream ); } catch ( SerializationException ) { return new RecordsHolder(); }
                tempStream.Close();
            }
            if ( null == res )
            {
                res = new RecordsHolder();
            }
            return res;
        }

        private List<Record> m_Records = new List<Record>( 8 );
        private int m_NextRecordUniqueId = 1;
    }

    private sealed class RecordsBinder : SerializationBinder
    {
        public override Type BindToType( string assemblyName, string typeName )
        {
            Type type = Type.GetType( typeName + ", " + assemblyName );
            if ( typeof( RecordsHolder ) == type || typeof( Record ) == type || typeof( List<Record> ) == type || typeof( Record[] ) == type )
            {
                return type;
            }
            throw new SerializationException( "Unexpected type in usage stats: " + typeName );
        }
    }

    void Updater.I_ToUpdate.Update( float timeSec )
    {
        m_RetryTimer -= timeSec;
        // Only one upload is in flight at a time; while m_UploadResult is set, no new record is
        // taken.
        if ( null == m_UploadResult )
        {
            // The retry timer also counts down during an upload, so after a failure the next
            // attempt starts 122 s later at the earliest.
            if ( m_RetryTimer < 0f )
            {
                Record rec = m_RecordsHolder.GetRecToUpload();
                if ( null != rec )
                {
                    m_RecordBeingUploaded = rec.m_UniqueId;
                    m_UploadResult = OnlineSystems.GetInstance().UploadUsageRecord( rec );
                }
            }
        }
        else
        {
            switch ( m_UploadResult.GetState() )
            {
                case OnlineSystems.E_StateUploadUsageRecord.InProgress:
                    // wait
                    break;
                case OnlineSystems.E_StateUploadUsageRecord.Done:
                    // Removes by the id remembered when the upload started, which still points at
                    // the sent record even if others were added meanwhile.
                    m_RecordsHolder.RemoveRecord( m_RecordBeingUploaded );
                    m_RecordsHolder.Save();
                    m_UploadResult = null;
                    // next will be taken care when the next update comes
                    break;
                default:
                    // try again later
                    m_RetryTimer = c_RetryInterval;
                    m_UploadResult = null;
                    break;
            }
        }
    }

    public static void CreateInstance()
    {
        s_Instance = new UsageStats();
    }

    public static void DestroyInstance()
    {
        s_Instance.Destroy();
        s_Instance = null;
    }

    public static UsageStats GetInstance()
    {
        return s_Instance;
    }

    public void AddRecord( Record rec )
    {
        // Saved at once so that a record survives a crash that happens before it is uploaded.
        m_RecordsHolder.Add( rec );
        m_RecordsHolder.Save();
    }

    private UsageStats()
    {
        Updater.GetInstance().RegisterToUpdate( this );
    }

    private void Destroy()
    {
        Updater.GetInstance().UnregisterToUpdate( this );
    }

    /// <summary>
    /// The field initializer runs before the constructor body, so the queue is loaded before the
    /// instance registers for updates.
    /// </summary>
    private RecordsHolder m_RecordsHolder = RecordsHolder.Load();

    private OnlineSystems.I_UploadUsageRecordResult m_UploadResult;
    private int m_RecordBeingUploaded;
    private float m_RetryTimer;

    private const string c_SaveFileName = "/usage.dat";
    private const float c_RetryInterval = 122f;

    private const int c_UsageStatsVersion = 1;

    private static UsageStats s_Instance;
}
