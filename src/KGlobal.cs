/// <summary>
/// Holds loadName, one static string any code can read or set.
/// </summary>
public class KGlobal {
	public static string loadName;
}
