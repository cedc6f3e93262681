/*
 * Provides debug logging helpers plus two utilities: tearing down a GameObject together with its
 * mesh and material, and stripping accents from text.
 */
using UnityEngine;
using System;
using System.Text;
using System.Globalization;

internal class PtUtils
{
	public PtUtils()
	{
	}
	
	/// <summary>
	/// Because of Conditional, calls in code built without PTDEBUG are removed along with their
	/// argument evaluation, so a failing Assert there neither logs nor throws.
	/// </summary>
	[System.Diagnostics.Conditional("PTDEBUG")]
	public static void Assert(bool condition, System.Object message)
	{
		if(!condition)
		{
			Debug.LogError(FormatOutput (message));
			throw new Exception();
		}
	}
	
	[System.Diagnostics.Conditional("PTDEBUG")]
	public static void Error(System.Object message)
	{
		Debug.LogError(FormatOutput(message));
		throw new Exception();
	}
	
	[System.Diagnostics.Conditional("PTDEBUG")]
	public static void MsgError(System.Object message)
	{					
		Debug.LogWarning(FormatOutput(message));
	}
	
	[System.Diagnostics.Conditional("PTDEBUG")]
	public static void MsgInfo(System.Object message)
	{
		Debug.Log(FormatOutput(message));
	}

	static object FormatOutput(System.Object message)
	{		
		return message;
	}
	
	/// <summary>
	/// Destroys the renderer's material and the filter's mesh explicitly, since they are separate
	/// Unity objects that destroying the GameObject does not free. It then nulls the caller's
	/// reference through ref, and null input does nothing.
	/// </summary>
	public static void DestroyGameObject( ref GameObject gameObject )
	{
		if( gameObject != null )
		{
			gameObject.transform.parent = null;
			
			MeshRenderer meshRendererComponent = gameObject.GetComponent<MeshRenderer>();
			if( meshRendererComponent != null )
			{
				GameObject.Destroy( meshRendererComponent.material );
				meshRendererComponent.material = null;
				GameObject.Destroy( meshRendererComponent );
			}
			
			MeshFilter meshFilterComponent = gameObject.GetComponent<MeshFilter>();
			if( meshFilterComponent != null )
			{
				if( meshFilterComponent.mesh != null )
				{
					GameObject.Destroy( meshFilterComponent.mesh );
					meshFilterComponent.mesh = null;
				}
				GameObject.Destroy( meshFilterComponent );
			}
			
			GameObject.Destroy( gameObject );
			gameObject = null;
		}
	}
	
	/// <summary>
	/// FormD splits "é" into "e" plus a combining mark, which is a NonSpacingMark and gets dropped.
	/// FormC then recomposes the rest, so "Crème" becomes "Creme". Null input throws.
	/// </summary>
	public static string RemoveDiacritics( string stIn )
	{
	    string stFormD = stIn.Normalize(NormalizationForm.FormD);
	    StringBuilder sb = new StringBuilder();
	
	    for (int ich = 0; ich < stFormD.Length; ich++) {
	        UnicodeCategory uc = CharUnicodeInfo.GetUnicodeCategory(stFormD[ich]);
	        if (uc != UnicodeCategory.NonSpacingMark) {
	            sb.Append(stFormD[ich]);
	        }
	    }
	
	    return (sb.ToString().Normalize(NormalizationForm.FormC));
	}
}
