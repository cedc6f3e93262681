/// <summary>
/// Possible raycast results, with _InvalidValue placed last after the three result values.
/// </summary>
public enum E_RaycastResult
{
	NoCollision,
	ObstacleCollision,
	GoalReached,
	_InvalidValue
}
