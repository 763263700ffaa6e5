/// <summary>
/// Kinds of skill sound: release and hit.
/// </summary>
public enum KSoundType
{
	release = 0,
	hit = 1,
}
