/*
 * Holds the cars of a race in registration order and fans work out to them. Tick advances cars
 * round-robin under a time budget. DoStepOfAllCars and UndoStep move every car one planned step
 * forward or back while keeping a step count. GetPlayerCurrentTime and AllCarsAtGoal summarise the
 * race.
 */
using System.Collections.Generic;
using UnityEngine;

// manages all cars
public class CarsManager  {

  public const int c_CarsInRaceDefault = 4;
  List<Car> m_Cars;
  int m_IndexToTickNext;

  /// <summary>
  /// Steps done and not undone; passed to Car.UndoStep as the step index to return to.
  /// </summary>
  int m_StepsExecutedCount;

  public CarsManager() {
    m_Cars = new List<Car>(c_CarsInRaceDefault);
  }

  public void RegisterCar(Car car) {
    m_Cars.Add(car);
  }

  public void UnregisterCar(Car car) {
    // The car must be registered: FindIndex gives -1 otherwise, and RemoveAt(-1) throws.
    int index = m_Cars.FindIndex(item => car == item);
    m_Cars.RemoveAt(index);
  }
  public void ClearAndDestroyCars() {
    foreach (var item in m_Cars) {
      item.Destroy();
    }
    m_Cars.Clear();
  }

  public int GetCarsCount() { return m_Cars.Count; }
  public Car GetCar(int index) { return m_Cars[index]; }

  public void Tick(float stepTimeSec, BudgetHolder budget) {
    CpuProfiler.GetInstance().BeginBlock("CarsManager.Tick");

    if (0 != m_Cars.Count) {
      // Resumes where the last budget ran out; the modulo keeps the index valid after cars were
      // removed. At least one car is ticked even if the budget has already expired. With 4 cars
      // starting at index 2 and the budget ending after two ticks, cars 2 and 3 run, and the next
      // Tick starts at 0.
      m_IndexToTickNext %= m_Cars.Count;
      int indexOfFirst = m_IndexToTickNext;
      do {
        m_Cars[m_IndexToTickNext].Tick(stepTimeSec, budget);
        m_IndexToTickNext = (++m_IndexToTickNext) % m_Cars.Count;
      } while (!budget.Expired() && indexOfFirst != m_IndexToTickNext);
    }
  }

  public void TickAllCarsAudioPaused(float stepTimeSec) {
    for (int indexCar = 0; indexCar < m_Cars.Count; indexCar++) {
      m_Cars[indexCar].TickAudioPaused(stepTimeSec);
    }
  }

  public void DoStepOfAllCars() {
    CpuProfiler.GetInstance().BeginBlock("CarsManager.DoStepOfAllCars");

    m_StepsExecutedCount++;

    for (int indexCar = 0; indexCar < m_Cars.Count; indexCar++) {
      if (!m_Cars[indexCar].IsGoalReached()) {
        m_Cars[indexCar].DoPlannedStep(false);
      }
    }
  }

  /// <summary>
  /// Asks every car to undo to the decremented step, since &amp;= still calls each car. If any car
  /// fails, it retries one step earlier, and it stops once all succeed or the count reaches zero.
  /// </summary>
  public void UndoStep() {
    bool undoSuccess = true;
    do {
      undoSuccess = true;
      if (m_StepsExecutedCount > 0) {
        m_StepsExecutedCount--;
        for (int indexCar = 0; indexCar < m_Cars.Count; indexCar++) {
          undoSuccess &= m_Cars[indexCar].UndoStep(m_StepsExecutedCount);
        }
      }

    } while (!undoSuccess);
  }

  public bool CanUndoStep() {
    return m_StepsExecutedCount > 0;
  }

  public void Render(float nextMoveStepSeconds) {
    CpuProfiler.GetInstance().BeginBlock("CarsManager.Render");

    for (int indexCar = 0; indexCar < m_Cars.Count; indexCar++) {
      m_Cars[indexCar].Render(nextMoveStepSeconds);
    }
  }

  public float GetPlayerCurrentTime() {
    // The last user car found wins; with none, the first car is used, so the list must not be
    // empty.
    Car playerCar = m_Cars[0];
    foreach (var item in m_Cars) {
      if (item.IsUserCar()) {
        playerCar = item;
      }
    }

    float retVal = playerCar.GetRaceTime();
    if (playerCar.IsGoalReached()) {
      float finalTime = playerCar.GetFinalTimeAtGoal();
      // Once at goal, the smaller of race time and final time is returned, freezing the shown
      // time.
      if (finalTime < retVal) { // to freeze time
        retVal = finalTime;
      }
    }

    return retVal;
  }

  /// <summary>
  /// An empty list counts as all at goal.
  /// </summary>
  public bool AllCarsAtGoal() {
    bool retVal = true;
    foreach (var item in m_Cars) {
      if (!item.IsGoalReached()) {
        retVal = false;
        break;
      }
    }
    return retVal;
  }

}
