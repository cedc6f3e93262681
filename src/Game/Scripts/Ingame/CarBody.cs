/*
 * Holds a car body's display data (names, texture, colors, brake-light spots) and the physical
 * data (mass, front area, drag coefficient) that CarPhysics uses for drag and acceleration. Values
 * come from the children of the first CarBody element in an XML file, and some attributes fall
 * back to defaults when missing. ApplyUpgrade blends the physical values toward an upgraded body.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

public class CarBody
{
	public string m_CarName;
    public string m_CarNameShort;
	public string m_TextureName;
	public float m_TextureSizeInMeters;
    public int m_ColoringTheme;
	public float m_CarWeight;
	public float m_CarFrontArea;
	public float m_CarDragCoeficient;
	public List<Color> m_PossibleColors;
	public List<Vector2> m_BrakeLightsTexCoord;
	public int m_BrakeLightsTextureId;
	public bool m_BrakeLightsRenderUnderCar;
	
	public CarBody()
	{}
	
	public CarBody(string xmlFullPath, CarPhysicsCreator.IniConfig.Tuning tuning)
	{
		InitFromXml (xmlFullPath, tuning);
	}
	
	public void ApplyUpgrade(CarBody maxUpgrade, float maxUpgradePower01)
	{
		// Blends only mass, front area and drag; e.g. weight 1200 toward 1000 at 0.25 gives
		// 0.75·1200 + 0.25·1000 = 1150, and display fields stay untouched.
		float basicPower01 = 1f - maxUpgradePower01;
		m_CarWeight = basicPower01 * m_CarWeight + maxUpgradePower01 * maxUpgrade.m_CarWeight;
		m_CarFrontArea = basicPower01 * m_CarFrontArea + maxUpgradePower01 * maxUpgrade.m_CarFrontArea;
		m_CarDragCoeficient = basicPower01 * m_CarDragCoeficient + maxUpgradePower01 * maxUpgrade.m_CarDragCoeficient;
	}
	
    public void InitFromXml(string xmlFullPath, CarPhysicsCreator.IniConfig.Tuning tuning)
	{		
		XmlDocument doc = XmlHelper.ReadXML(xmlFullPath);
		XmlNodeList nodeListResult = doc.GetElementsByTagName("CarBody");
		XmlNodeList childNodes = nodeListResult[0].ChildNodes; 
		
		foreach(XmlNode node in childNodes)
		{
			switch( node.Name )
			{
                case "Name":
                {
                    XmlHelper.GetValueOfAttribute(node, "val", out m_CarName, true);
                    XmlHelper.GetValueOfAttribute(node, "short", out m_CarNameShort, false);
                    break;
                }
				case "Texture":
				{
					XmlHelper.GetValueOfAttribute(node, "val", out m_TextureName, false);
					// When missing, texture length defaults to 5 m and the coloring theme to 0.
					if(!XmlHelper.GetValueOfAttribute(node, "sizeInMeters", out m_TextureSizeInMeters, false))
						m_TextureSizeInMeters = 5f;
                    if(!XmlHelper.GetValueOfAttribute(node, "coloringTheme", out m_ColoringTheme, false))
                        m_ColoringTheme = 0;
					break;
				}
				case "Height":
				{
					// The Height element's val attribute is what fills m_CarWeight.
					XmlHelper.GetValueOfAttribute(node, "val", out m_CarWeight, true);
					break;
				}	
				case "FrontArea":
				{
					XmlHelper.GetValueOfAttribute(node, "val", out m_CarFrontArea, true);
					break;
				}						
				case "DragCoeficient":
				{
					float min, max;
					XmlHelper.GetValueOfAttribute(node, "min", out min, true);
					XmlHelper.GetValueOfAttribute(node, "max", out max, true);
					// Drag interpolates between min and max by the tuning's m_DownforceCoef, or by
					// the default coefficient when no tuning is given; e.g. 0.3 and 0.4 at 0.5
					// give 0.35.
					float coef = (tuning != null) ? tuning.m_DownforceCoef : CarPhysicsCreator.IniConfig.Tuning.c_DefaultDragCoef;
					m_CarDragCoeficient = (1f - coef) * min + (coef) * max;
					break;
				}					
				case "Colors":
				{
					XmlNodeList colorsNodeList = node.ChildNodes;
					m_PossibleColors = new List<Color>(colorsNodeList.Count);
					foreach(XmlNode curNode in colorsNodeList)
					{
						// Non-Color children are skipped; channels are given as 0-255, scaled to
						// 0-1 and given full alpha.
						if (curNode.Name == "Color")
						{
							float r, g, b;
							XmlHelper.GetValueOfAttribute(curNode, "r", out r, true);
							XmlHelper.GetValueOfAttribute(curNode, "g", out g, true);
							XmlHelper.GetValueOfAttribute(curNode, "b", out b, true);
							m_PossibleColors.Add( new Color(r/255f,g/255f,b/255f,1f) );
						}
					}
					break;
				}		
				case "BrakeLight":
				{
					m_BrakeLightsTexCoord = new List<Vector2>(2);
					
					float sharedX;
					// Both brake lights share x; y1 and y2 each add a point only when present, so
					// the list holds zero, one or two points.
					XmlHelper.GetValueOfAttribute(node, "x", out sharedX, true);
					
					float y1;
					if (XmlHelper.GetValueOfAttribute(node, "y1", out y1, false))
						m_BrakeLightsTexCoord.Add(new Vector2(sharedX, y1));
					
					float y2;
					if (XmlHelper.GetValueOfAttribute(node, "y2", out y2, false))
						m_BrakeLightsTexCoord.Add(new Vector2(sharedX, y2));
					
					// texId defaults to 1; renderUnder is true for any nonzero value and stays
					// unchanged when absent.
					if (!XmlHelper.GetValueOfAttribute(node, "texId", out m_BrakeLightsTextureId, false))
						m_BrakeLightsTextureId = 1;
					
					int renderUnder;
					if (XmlHelper.GetValueOfAttribute(node, "renderUnder", out renderUnder, false))
					{
						m_BrakeLightsRenderUnderCar = (renderUnder != 0);
					}
						
					break;
				}						
			}
		}
	}
}
