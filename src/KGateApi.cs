using UnityEngine;
using System.Collections;
using LitJson;

/// <summary>
/// Gate calls of the title screen, each on a fresh gate client destroyed after its reply. The reply
/// gives the world list (worldList, lastWorld) and, for a device that owns an account, its
/// accountId, name and email.
/// </summary>
public class KGateApi
{
    public static JsonData worldData;

    public IEnumerator Login()
    {
        Hashtable p = new Hashtable();
        p["uuid"] = KUtil.GetUID();
        p["osType"] = KApi.OsType;
        return RequestGate("gate.gateHandler.login", p);
    }

    public IEnumerator RequestWorldList()
    {
        Hashtable p = new Hashtable();
        p["accountId"] = KAccount.Instance().id;
        return RequestGate("gate.gateHandler.listWorld", p);
    }

    private IEnumerator RequestGate(string route, Hashtable p)
    {
        KClient c = KClient.Create(KConfig.gateHost, KConfig.gatePort);
        KRequest r = KApi.CreateRequest(route, p);
        yield return c.WaitForResponse(r);
        UnityEngine.GameObject.Destroy(c.gameObject);
        KResponse<JsonData> rs = r.Unserialize();
        KDebug.Log(r.RawResponse);

        KConfig.forceUpgrade = rs.forceUpgrade;
        if (rs.code != 200)
        {
            // An empty list shows "Game world not found." with a way to reconnect.
            worldData = KPersist.ToObject("{\"worldList\":[]}");
            yield break;
        }

        worldData = rs.data;
        if (KPersist.ContainsKey(rs.data, "accountId"))
        {
            KAccount.Instance().id = KPersist.AsInt(rs.data["accountId"]);
            KAccount.Instance().name = KPersist.ContainsKey(rs.data, "name") ? rs.data["name"].ToString() : null;
            KAccount.Instance().email = KPersist.ContainsKey(rs.data, "email") ? rs.data["email"].ToString() : null;
        }
    }
}
