/// <summary>
/// Keeps the current account's data in one lazily created shared instance; logout clears it along
/// with player and client state, and an account without a name counts as a tourist.
/// </summary>
public class KAccount
{
	static private KAccount _me;
	
	#region -- Properties
	
	public int id;
	public string email;
	public string password;
	public string uuid;
	public string name;
	public int ageType;
	
	
	private KAccount() {
	}
	
	static public KAccount Instance() {
		if(_me == null) {
			_me = new KAccount();
		}
		return _me;
	}
	
	#endregion
	
	
	#region -- Method
	
	public void Logout()
	{
		id = 0;
		name = null;
		email = null;
		
		KPlayer.Instance().Logout();
		
		KClient.CleanToolsWithLogout();
	}
	
	public bool IsTourist 
	{
		get {
			return (name == null || name.Length == 0);
		}
	}
	
	
	public bool CheckAndPopTouristWarn(UnityEngine.MonoBehaviour target, string method)
	{
		// Warns only when logged in (id above zero) yet nameless.
		if(id > 0 && IsTourist) {
			KPopupMessage.Create(string.Empty, KConfig.Txt("ui_login_6"), false, target, method);
			return true;
		}
		return false;
	}
	
	
	#endregion
}
