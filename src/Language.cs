/// <summary>
/// Supported display languages, keyed by short codes.
/// </summary>
public enum Language
{
	sc = 0,
	tc = 1,
	en = 2,
	jp = 3,
}
