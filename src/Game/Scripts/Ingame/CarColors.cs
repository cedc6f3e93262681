/*
 * Picks a body color from a list, preferring one far from the colors to avoid. It walks the list
 * circularly from a random index and returns the first candidate whose nearest avoided color is at
 * least the threshold away; otherwise it returns the candidate whose nearest avoided color was
 * farthest.
 */
using System.Collections.Generic;
using UnityEngine;

public class CarColors
{
	public static Color GetRandomColor(List<Color> possibleColors, List<Color> avoidColors, float minSumDistance01)
	{
		int indexFirst = GlobalRandom.GetInstance().GetInt(possibleColors.Count - 1);
		int indexCur = indexFirst;
		Color retColor = Color.white;
		float maxDistance = float.MinValue;
		int maxDstIndex = 0;
		float minDistance = float.MaxValue;
		
		do 
		{
			retColor = possibleColors[indexCur];
			
			minDistance = float.MaxValue;
			for(int i = 0; i < avoidColors.Count; i++)
			{
				Color avoidCol = avoidColors[i];
				// Distance is the sum of absolute RGB differences; e.g. (1,0,0) against
				// (0.8,0.1,0) gives 0.3. With no colors to avoid it stays at MaxValue, so the
				// first candidate is returned.
				float distance = Mathf.Abs(retColor.r - avoidCol.r) + Mathf.Abs(retColor.g - avoidCol.g) + Mathf.Abs(retColor.b - avoidCol.b);
				if (distance < minDistance)
					minDistance = distance;
			}
			
			if (minDistance > maxDistance)
			{
				maxDistance = minDistance;
				maxDstIndex = indexCur;
			}
			indexCur = (indexCur + 1) % possibleColors.Count;
		} while (minDistance < minSumDistance01 && indexCur != indexFirst);
		
		if (minDistance > minSumDistance01)
		{
			// ok, take random color from input
		}
		else
		{
			retColor = possibleColors[maxDstIndex];
		}
		
		return retColor;
	}
}
