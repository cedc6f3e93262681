/// <summary>
/// Two filter modes that a raycast query can be given.
/// </summary>
public enum E_RaycastFilter
{
	includeAiObst,
	forUser,
};
