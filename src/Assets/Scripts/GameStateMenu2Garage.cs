/*
 * Shows the user's selected car and lets them choose upgrades, buy them, undo pending choices,
 * switch between owned cars or open the cars overview. Pending choices live in m_SelectedUpgrades,
 * with their summed price in m_CostOfSelectedUpgrades. They start at the car's current upgrade
 * levels, rise with each upgrade button press, and are written to the car config only by
 * BuyUpgrades. Every change rebuilds the screen through Deactivate and then Activate. Activate
 * first reloads the choices when m_ReinitSelectedUpgradesOnNextActivate was set after a car change
 * or a visit to the overview.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GameStateMenu2Garage : Menu2CarInfoRender
{
    /// <summary>
    /// Buy button state: no car or nothing pending, affordable, or too expensive.
    /// </summary>
    private enum E_UpgradeBuyState
    {
        NotPossible,
        EnoughMoney,
        NotEnoughMoney
    }

    private Action m_BackAction;

    /// <summary>
    /// Set when the selected car may have changed; the next Activate reloads the pending choices
    /// from that car.
    /// </summary>
    private bool m_ReinitSelectedUpgradesOnNextActivate;

    public GameStateMenu2Garage(GameMode gameMode, Action backAction) : base(gameMode, false)
    {
        m_BackAction = backAction;

        InitSelectedUpgrades();
    }

    public override void Tick(float stepTimeSec)
    {
        m_StatusBar.Tick();

        MenuBase.E_ButtonType butType;
        int butIt = m_MenuBase.GetPressedButton(out butType, 0.02f);
        if (butType == MenuBase.E_ButtonType.Side)
        {
            switch (butIt)
            {
                case 0:
                    {
                        m_BackAction();
                        return;
                    }
                case 1:
                    {
                        UndoUpgrades();
                        return;
                    }
                case 2:
                    {
                        // The buy state is recomputed from the current choices and money rather
                        // than taken from the last Activate.
                        bool upgradeUndoEnabled;
                        E_UpgradeBuyState upgradeBuyState;
                        int purchasePrice;
                        UpgradesUndoAndBuyPossible(out upgradeUndoEnabled, out upgradeBuyState, out purchasePrice);

                        switch (upgradeBuyState)
                        {
                            case E_UpgradeBuyState.EnoughMoney:
                                {
                                    BuyUpgrades();
                                    break;
                                }
                            // Opens the shop asking for the pending price; its back action
                            // switches to this same instance. NotPossible does nothing.
                            case E_UpgradeBuyState.NotEnoughMoney:
                                {
                                    int addingCoins = purchasePrice;
                                    GetGameStates().SwitchTo(new GameStateMenu2Shop(m_UserStatus, (() => { GetGameStates().SwitchTo(this); }),
                                        addingCoins, 192));
                                    break;
                                }
                            default:
                                break;
                        }
                        return;
                    }
                case 3:
                    {
                        // The flag is set after switching away and is read only when this instance
                        // is activated again on return.
                        GetGameStates().SwitchTo(new GameStateMenu2CarsOverview(m_GameMode, () => { GameStates.GetInstance().SwitchTo(this); }));
                        m_ReinitSelectedUpgradesOnNextActivate = true;
                        return;
                    }
                case 4: // left
                    {
                        // Deactivate runs before the flag is set, and the following Activate then
                        // reloads the choices for the newly selected car.
                        m_UserStatus.SelectPrevCar();
                        m_StatusBar.OnChange();
                        Deactivate();
                        m_ReinitSelectedUpgradesOnNextActivate = true;
                        Activate();
                        return;
                    }
                case 5: // right
                    {
                        m_UserStatus.SelectNextCar();
                        m_StatusBar.OnChange();
                        Deactivate();
                        m_ReinitSelectedUpgradesOnNextActivate = true;
                        Activate();
                        return;
                    }
                default:
                    break;
            }
        }
        else if (butIt >= 0)
        {
            UpgradeButtonPressed(butIt);
            return;
        }

        if (InputWrapper.GetInstance().IsBackPressed())
        {
            m_BackAction();
            return;
        }
    }

    /// <summary>
    /// Builds the screen for the selected car. With no car, no car info is drawn and the buy state
    /// comes out NotPossible.
    /// </summary>
    override public void Activate()
    {
        if (m_ReinitSelectedUpgradesOnNextActivate)
        {
            m_ReinitSelectedUpgradesOnNextActivate = false;
            InitSelectedUpgrades();
        }

        m_GoHolder = new GameObjectsHolder(16);

        CarPhysicsCreator.IniConfig carCfg = m_UserStatus.GetSelectedCar();
        CarPhysics carPhs = null;
        if (carCfg != null)
        {
            carPhs = CarPhysicsCreator.CreateCarPhysics(carCfg);
        }

        List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);

        float butYPos = 0.9f;
        float butTextSmallerForBigText = 4.5f;
        float screenW = Screen.width;
        float screenH = Screen.height;
        m_CentalAreaTopBorder01 = 0.17500001f;
        // A bottom border of 1 - (0.9 - 0.2) = 0.3 of the height leaves room for the two rows of
        // side buttons.
        m_CentalAreaBottomBorder01 = 1.0f - (butYPos - 0.2f);
        m_CentalAreaSizedBorder01 = 0.175f * screenH / screenW;

        bool upgradeUndoEnabled;
        E_UpgradeBuyState upgradeBuyState;
        int purchasePrice;
        UpgradesUndoAndBuyPossible(out upgradeUndoEnabled, out upgradeBuyState, out purchasePrice);

        sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(102), true, butYPos, butTextSmallerForBigText));
        // Undo and buy pass true in the flag after 1.0f exactly when they have nothing to act on
        // (no raised level, or NotPossible); only an affordable buy gets the buy sound.
        sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(150), true, butYPos - MenuBase.c_SideButtonDefaultHeightSpacing, butTextSmallerForBigText, true, 1.0f, !upgradeUndoEnabled));
        switch (upgradeBuyState)
        {
            case E_UpgradeBuyState.NotPossible:
                {
                    sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(151), false, butYPos - MenuBase.c_SideButtonDefaultHeightSpacing, butTextSmallerForBigText, true, 1.0f, true));
                    break;
                }
            case E_UpgradeBuyState.NotEnoughMoney:
                {
                    sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(151), false, butYPos - MenuBase.c_SideButtonDefaultHeightSpacing, butTextSmallerForBigText, true, 1.0f, false));
                    break;
                }
            case E_UpgradeBuyState.EnoughMoney:
                {
                    sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(151), false, butYPos - MenuBase.c_SideButtonDefaultHeightSpacing, butTextSmallerForBigText, true, 1.0f, false, GuiSounds.E_Sound.guiBuy));
                    break;
                }
        }
        sideButtons.Add(new MenuBase.SideButton(3, TextsDB.Get(152), false, butYPos, butTextSmallerForBigText));
        // The car arrows appear only when the user has more than one car.
        if (m_UserStatus.GetCarsCount() > 1)
        {
            sideButtons.Add(new MenuBase.SideButton(4, "<", true, 0.5f, 1.7f, true, 1.7f));
            sideButtons.Add(new MenuBase.SideButton(5, ">", false, 0.5f, 1.7f, true, 1.7f));
        }
        sideButtons.Add(new MenuBase.SideButton(6, TextsDB.Get(157), false, 0.1f, butTextSmallerForBigText, false));

        m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.Garage, sideButtons);

        m_StatusBar = new Menu2StatusBar(m_UserStatus);

        if (carCfg != null)
        {
            DoRenderCarInfo(carCfg, carPhs, true);
        }

        // Polls the menu once right after building it and discards the result.
        m_MenuBase.GetPressedButton(0.02f);
    }

    override public void Deactivate()
    {
        m_MenuBase.Destroy(); m_MenuBase = null;
        m_StatusBar.Destroy(); m_StatusBar = null;
        GameObjectsHolder.Destroy(ref m_GoHolder);
    }

    /// <summary>
    /// Raises the pending level of upgrade type butId by one and adds the price of that new level;
    /// e.g. going from level 1 to 2 adds m_Upgrades[butId][2].
    /// </summary>
    private void UpgradeButtonPressed(int butId)
    {
        CarPhysicsCreator.IniConfig carCfg = m_UserStatus.GetSelectedCar();
        CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(carCfg.m_CarFolder);

        m_SelectedUpgrades[butId]++;

        m_CostOfSelectedUpgrades += carData.m_Upgrades[butId][m_SelectedUpgrades[butId]];

        Deactivate();
        Activate();
    }

    /// <summary>
    /// Resets the pending cost to 0 and copies the car's current level for each upgrade type; with
    /// no car, every choice stays 0. The array of 3 has to hold every type from _First up to
    /// _Count.
    /// </summary>
    private void InitSelectedUpgrades()
    {
        m_CostOfSelectedUpgrades = 0;
        m_SelectedUpgrades = new int[3];

        CarPhysicsCreator.IniConfig carCfg = m_UserStatus.GetSelectedCar();
        if (carCfg != null)
        {
            for (CarPhysicsCreator.IniConfig.E_UpgradeType upg = CarPhysicsCreator.IniConfig.E_UpgradeType._First; upg < CarPhysicsCreator.IniConfig.E_UpgradeType._Count; upg++)
            {
                m_SelectedUpgrades[(int)upg] = carCfg.GetUpgrade(upg);
            }
        }
    }

    /// <summary>
    /// Undo is enabled when any choice is above the car's level. Buy is NotPossible with nothing
    /// pending, otherwise EnoughMoney if the cost fits the money. Example: a cost of 500 with 300
    /// money gives NotEnoughMoney and a purchasePrice of 500.
    /// </summary>
    private void UpgradesUndoAndBuyPossible(out bool upgUndoEnabled, out E_UpgradeBuyState upgBuy, out int purchasePrice)
    {
        CarPhysicsCreator.IniConfig carCfg = m_UserStatus.GetSelectedCar();
        if (carCfg == null)
        {
            upgBuy = E_UpgradeBuyState.NotPossible;
            upgUndoEnabled = false;
            purchasePrice = 0;
        }
        else
        {
            if (m_CostOfSelectedUpgrades > 0)
            {
                upgBuy = m_CostOfSelectedUpgrades <= m_UserStatus.GetMoney() ? E_UpgradeBuyState.EnoughMoney : E_UpgradeBuyState.NotEnoughMoney;
            }
            else
            {
                upgBuy = E_UpgradeBuyState.NotPossible;
            }
            purchasePrice = m_CostOfSelectedUpgrades;
            upgUndoEnabled = false;
            for (CarPhysicsCreator.IniConfig.E_UpgradeType upg = CarPhysicsCreator.IniConfig.E_UpgradeType._First; upg < CarPhysicsCreator.IniConfig.E_UpgradeType._Count; upg++)
            {
                if (m_SelectedUpgrades[(int)upg] > carCfg.GetUpgrade(upg))
                {
                    upgUndoEnabled = true;
                }
            }
        }
    }

    private void UndoUpgrades()
    {
        InitSelectedUpgrades();
        Deactivate();
        Activate();
    }

    /// <summary>
    /// Money is checked again, and nothing changes if it falls short. Only raised levels are
    /// written; then the user status is saved, and the choices reset to the new levels with zero
    /// cost before the screen is rebuilt.
    /// </summary>
    private void BuyUpgrades()
    {
        if (m_CostOfSelectedUpgrades <= m_UserStatus.GetMoney())
        {
            m_UserStatus.ChangeMoney(-m_CostOfSelectedUpgrades);
            CarPhysicsCreator.IniConfig carCfg = m_UserStatus.GetSelectedCar();
            for (CarPhysicsCreator.IniConfig.E_UpgradeType upg = CarPhysicsCreator.IniConfig.E_UpgradeType._First; upg < CarPhysicsCreator.IniConfig.E_UpgradeType._Count; upg++)
            {
                if (m_SelectedUpgrades[(int)upg] > carCfg.GetUpgrade(upg))
                {
                    carCfg.SetUpgrade(upg, (short)m_SelectedUpgrades[(int)upg]);
                }
            }

            m_UserStatus.DoSave();
            InitSelectedUpgrades();
            Deactivate();
            Activate();
        }
    }
}
