/// <summary>
/// Integer layer values grouped as track, racing line, history, selection, car and other objects,
/// with gaps between groups. Brake lights sit on either side of the car value: 152 below 200, 220
/// above.
/// </summary>
public class RenderOrderZCoords
{
	public const int c_Default = 0;
	// Track.
	public const int c_TrackBackgroundTriMesh = 5;
	public const int c_TrackObstacles = 8;
	public const int c_TrackLinesSpecialMaterialUnder = 9;
	public const int c_Track = 10;
	public const int c_TrackLines = 12;
	// Optimal.
	public const int c_OptimalRacingLine = 13;
	// History.
	public const int c_History = 20;
	public const int c_HistoryTargets = 21;

	public const int c_NextMoveShape = 40;
	public const int c_SelectedTargetLines = 50;
	public const int c_SelectedTargetTarget = 51;

	// Car.
	public const int c_CarShadow = 150;
	public const int c_CarBrakeLightsUnderCar = 152;
	public const int c_Car = 200;
	public const int c_CarBrakeLightsAboveCar = 220;
	// Other.
	public const int c_Objects = 300;
}
