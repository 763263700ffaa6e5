/// <summary>
/// Builds a KCharacter from a numeric id.
/// </summary>
public interface KFactory
{
	KCharacter makeCharacter(int id);
}
