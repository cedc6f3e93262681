/*
 * Checks a user name and password against a server and reports the outcome through a Result
 * object. ValidateUser starts a coroutine on this MonoBehaviour that posts a form and waits for
 * the reply. The coroutine then reads the code attribute of the first ValidateUser element and
 * sets the matching state on Result, which callers read through
 * OnlineSystems.I_ValidateUserResult.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class OnlineValidateUser : MonoBehaviour
{
	// Use this for initialization
	void Start ()
    {
	    
	}
	
	// Update is called once per frame
	void Update ()
    {
	
	}

    public void ValidateUser( string serverUrl, string name, string password, Result result )
    {
	    // Returns at once; the outcome appears on result once the reply has been handled.
	    StartCoroutine( ValidateUserInternal( serverUrl, name, password, result ) );
	}

    private IEnumerator ValidateUserInternal( string serverUrl, string name, string password, Result result )
    {
        WWWForm form = new WWWForm();
        form.AddField( "cmd", "validateUser" );
        form.AddField( "username", name );
        form.AddField( "password", password );

	    WWW www = new WWW( serverUrl, form );

        yield return www;

        // A transport error and an unparsable reply both end as InternalError, unlike a
        // server-reported code 0, which maps to InternalServerError.
        if ( null == www.error )
        {
            try
            {
                ParseHtmlIntoResult( www.text, result );
            }
            catch ( System.Exception ) // a malformed reply
            {
                result.SetState( OnlineSystems.E_StateValidateUser.InternalError );
            }
        }
        else
        {
            result.SetState( OnlineSystems.E_StateValidateUser.InternalError );
        }

	    yield return null;
    }

    private void ParseHtmlIntoResult( string text, Result result )
    {
        XmlDocument doc = new XmlDocument();
        // A null resolver stops the parser from fetching external resources named in the reply.
        doc.XmlResolver = null;
        doc.LoadXml( text );
        XmlNodeList validateNodes = doc.GetElementsByTagName( "ValidateUser" );

        int code;
        string info;
        // Only the first ValidateUser element in the reply is read.
        XmlHelper.GetValueOfAttribute( validateNodes[ 0 ], "code", out code, true );
        XmlHelper.GetValueOfAttribute( validateNodes[ 0 ], "info", out info, true );

        switch ( code )
        {
            case 0://INTERNAL_SERVER_ERROR = 0;		// finished with error, see info
                result.SetState( OnlineSystems.E_StateValidateUser.InternalServerError );
                break;
            case 1://USER_CREATED_DATA_PROVIDED = 1;	// finished, no error; added new user is named in info
                result.SetState( OnlineSystems.E_StateValidateUser.NewUserCreated );
                break;
            case 2://USER_VALIDATED = 2;			// finished, no error; user validated information in info
                result.SetState( OnlineSystems.E_StateValidateUser.Validated );
                break;
            case 3://VALIDATION_FAILED = 3;	
                result.SetState( OnlineSystems.E_StateValidateUser.Failed );
                break;
            // Any code outside 0 to 3 is treated as InternalError.
            default:
                result.SetState( OnlineSystems.E_StateValidateUser.InternalError );
                break;
        }
    }

    public class Result : OnlineSystems.I_ValidateUserResult
    {
        public Result()
        {
        }

    #region I_ValidateUserResult implementation
        OnlineSystems.E_StateValidateUser OnlineSystems.I_ValidateUserResult.GetState()
        {
            return m_State;
        }
    #endregion

        /// <summary>
        /// Public so the coroutine can write the state, while readers go through the interface's
        /// GetState.
        /// </summary>
        public void SetState( OnlineSystems.E_StateValidateUser state )
        {
            m_State = state;
        }

        private OnlineSystems.E_StateValidateUser m_State;
    }
}
