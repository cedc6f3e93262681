/*
 * Loads the buyable cars once, when CreateInstance builds the instance, from the Ini/Cars/buy XML.
 * Each Car element gives a folder, a price and optional body, engine and tires upgrade cost lists.
 * For every car it builds a base IniConfig at upgrade levels zero and physics created from it, so
 * display names are available without a race. GetCarData searches by folder and returns null for
 * unknown folders.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Xml;


public class CarsBasicData {

  public class CarData {
    public readonly string m_CarFolder;
    public readonly int m_Price;
    public readonly CarPhysicsCreator.IniConfig m_CarCfg;
    public readonly CarPhysics m_CarPhysics;

    /// <summary>
    /// Indexed by the E_UpgradeType value cast in FillCarsToBuy. Element 0 of each list is a free
    /// base level, so list[n] is the cost of upgrade level n.
    /// </summary>
    public List<int>[] m_Upgrades = new List<int>[3]; // 3 upgrades - body, engine, tires

    public CarData(string carFolder, int price) {
      m_CarFolder = carFolder;
      m_Price = price;

      // Zero upgrade levels and white give a base configuration used only to build the physics for
      // names.
      m_CarCfg = new CarPhysicsCreator.IniConfig(carFolder, 0, 0, 0, Color.white);
      m_CarPhysics = CarPhysicsCreator.CreateCarPhysics(m_CarCfg);

      for (int indexUpgrade = 0; indexUpgrade < 3; indexUpgrade++) {
        m_Upgrades[indexUpgrade] = new List<int>(3);
        m_Upgrades[indexUpgrade].Add(0); // first upgrade always from start
      }
    }

    public string GetUserName() {
      return m_CarPhysics.GetBodyName();
    }
    public string GetUserNameShort() {
      return m_CarPhysics.GetBodyNameShort();
    }
  }

  private static CarsBasicData s_Instance;

	private List<CarData> m_CarsDatas = new List<CarData>();

	private CarsBasicData() {
    FillCarsToBuy("Ini/Cars/buy", ref m_CarsDatas);
	}

	public static void CreateInstance() { s_Instance = new CarsBasicData(); }
	public static void DestroyInstance() { s_Instance = null; }
	public static CarsBasicData GetInstance() { return s_Instance; }

	public List<CarData> GetDatas() { return m_CarsDatas; }
  /// <summary>
  /// Linear search; with duplicate folders the first listed car is returned.
  /// </summary>
  public CarData GetCarData(string carFolder) {
    foreach (var item in m_CarsDatas) {
      if (item.m_CarFolder == carFolder)
        return item;
    }
    return null;
  }

  private void FillCarsToBuy(string xmlFullPath, ref List<CarData> carsToBuy) {
    XmlDocument doc = XmlHelper.ReadXML(xmlFullPath);
    XmlNodeList carsNodeList = doc.GetElementsByTagName("CarForUserToBuy");
    // Only the first CarForUserToBuy element is read.
    XmlNodeList carsChildren = carsNodeList[0].ChildNodes;
    foreach (XmlNode xnNode in carsChildren) {
      switch (xnNode.Name) {
        case "Car":
          string carFolder;
          XmlHelper.GetValueOfAttribute(xnNode, "folder", out carFolder, true);
          int price;
          XmlHelper.GetValueOfAttribute(xnNode, "price", out price, true);
          CarData carData = new CarData(carFolder, price);
          XmlNodeList upgrades = xnNode.ChildNodes;
          foreach (XmlNode upgrade in upgrades) {
            // _Count marks a child that is not one of the three upgrade elements; such children
            // are skipped.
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
              // Reads lev1, lev2 and so on, stopping at the first missing number. For example,
              // lev1=100, lev2=250, lev4=400 gives [0, 100, 250], and lev4 is ignored.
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
