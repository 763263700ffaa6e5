/// <summary>
/// Ways a 2D camera can stretch its view to fit the screen.
/// </summary>
public enum Camera2DStretchMode
{
	None = 0,
	StretchFit = 1,
	AspectStretchFit = 2,
}
