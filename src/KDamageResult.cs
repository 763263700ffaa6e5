/// <summary>
/// Holds the outcome of one damage calculation: a kill flag and realDmg.
/// </summary>
public class KDamageResult{
	public bool isKill;
	public int realDmg;
}
