/*
 * Parses the same Ini/Cars/buy XML as CarsBasicData into a list of cars, each with a price and
 * per-part upgrade cost lists, when CreateInstance builds the single instance. Each entry keeps
 * physics built from a base configuration but not the configuration itself. GetCarCosts finds an
 * entry by folder name and returns null when none matches.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Xml;

public class CarsCostsUpgrades {

  public class CarCosts {

    public readonly string m_CarFolder;
    public readonly int m_Price;
    public readonly CarPhysics m_CarPhysics;
    /// <summary>
    /// Body, engine and tires lists, in the order of the E_UpgradeType casts below; index 0 holds
    /// the free base level, so level n costs list[n].
    /// </summary>
    public List<int>[] m_Upgrades = new List<int>[3]; // 3 upgrades - body, engine, tirs

    public CarCosts(string carFolder, int price) {
      m_CarFolder = carFolder;
      m_Price = price;

      // The configuration is created only to build the physics and is not stored.
      m_CarPhysics = CarPhysicsCreator.CreateCarPhysics(new CarPhysicsCreator.IniConfig(carFolder, 0, 0, 0, Color.white));

      for (int indexUpgrade = 0; indexUpgrade < 3; indexUpgrade++) {
        m_Upgrades[indexUpgrade] = new List<int>(3);
        m_Upgrades[indexUpgrade].Add(0); // first upgrade always from start
      }
    }
  }

	
  private static CarsCostsUpgrades s_Instance;
	private List<CarCosts> m_CarsCosts = new List<CarCosts>();

	private CarsCostsUpgrades() {
    FillCarsToBuy("Ini/Cars/buy", ref m_CarsCosts);
	}

	public static void CreateInstance() { s_Instance = new CarsCostsUpgrades(); }
	public static void DestroyInstance() { s_Instance = null; }
	public static CarsCostsUpgrades GetInstance() { return s_Instance; }

	public List<CarCosts> GetCosts() { return m_CarsCosts; }

  /// <summary>
  /// Returns the first match, so a repeated folder hides later entries.
  /// </summary>
  public CarCosts GetCarCosts(string carFolder) {
    foreach (var item in m_CarsCosts) {
      if (item.m_CarFolder == carFolder)
        return item;
    }
    return null;
  }

  private void FillCarsToBuy(string xmlFullPath, ref List<CarCosts> carsToBuy) {
    XmlDocument doc = XmlHelper.ReadXML(xmlFullPath);
    XmlNodeList carsNodeList = doc.GetElementsByTagName("CarForUserToBuy");
    // Children of the first CarForUserToBuy element only.
    XmlNodeList carsChildren = carsNodeList[0].ChildNodes;
    foreach (XmlNode xnNode in carsChildren) {
      switch (xnNode.Name) {
        case "Car":
          string carFolder;
          XmlHelper.GetValueOfAttribute(xnNode, "folder", out carFolder, true);
          int price;
          XmlHelper.GetValueOfAttribute(xnNode, "price", out price, true);
          CarCosts carData = new CarCosts(carFolder, price);
          XmlNodeList upgrades = xnNode.ChildNodes;
          foreach (XmlNode upgrade in upgrades) {
            // Stays _Count for unrecognised child names, which are then ignored.
            CarPhysicsCreator.IniConfig.E_UpgradeType upgradeType = CarPhysicsCreator.IniConfig.E_UpgradeType._Count;
            switch (upgrade.Name) {
              case "BodyUpg":
              upgradeType = CarPhysicsCreator.IniConfig.E_UpgradeType._First;
              break;
              case "EngineUpg":
              upgradeType = CarPhysicsCreator.IniConfig.E_UpgradeType.Engine;
              break;
              case "TiresUpg":
              upgradeType = CarPhysicsCreator.IniConfig.E_UpgradeType.Tires;
              break;
            }
            if (upgradeType != CarPhysicsCreator.IniConfig.E_UpgradeType._Count) {
              // Attribute numbering must be contiguous from lev1; the first gap ends the list, so
              // lev1 and lev3 alone yield [0, cost1].
              int i = 1;
              bool hasUpgrades = true;
              do {
                int newUpgrade;
                if (XmlHelper.GetValueOfAttribute(upgrade, "lev"+i, out newUpgrade, false)) {
                  carData.m_Upgrades[(int)upgradeType].Add(newUpgrade);
                } else {
                  hasUpgrades = false;
                }
                i++;
              } while (hasUpgrades);
            }
          }
          carsToBuy.Add(carData);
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
