using UnityEngine;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// Route ids and requests of the API layer. Route names map to the numbers sent in each frame
/// through the route file Resources/Config/routes; OnPreHandle runs on every response before its
/// caller reads it.
/// </summary>
public static class KApi
{
    public delegate void Action(KResponse<JsonData> resp);
    public static event Action OnPreHandle;

#if UNITY_IPHONE
    public static readonly int OsType = 2;
#else
    public static readonly int OsType = 1;
#endif

    private static Dictionary<string, int> smRoutes;

    /// <summary>
    /// Shows the network indicator while the client has foreground requests in flight.
    /// </summary>
    public static void InitClient(KClient c)
    {
        c.OnClientStart += delegate(object o) { KIndicator.StartIndicator(); };
        c.OnClientFinish += delegate(object o) { KIndicator.EndIndicator(); };
        c.OnClientError += delegate(object o) { KIndicator.EndIndicator(); };
    }

    /// <summary>
    /// An unknown route, such as the empty one of an unknown shop type, gives 0.
    /// </summary>
    public static int GetRouteId(string route)
    {
        if (smRoutes == null)
        {
            smRoutes = JsonMapper.ToObject<Dictionary<string, int>>((Resources.Load("Config/routes") as TextAsset).text);
        }

        int id = 0;
        smRoutes.TryGetValue(route, out id);
        return id;
    }

    public static KRequest CreateRequest(string route, object param)
    {
        return new KRequest(GetRouteId(route), param, null);
    }

    /// <summary>
    /// Takes the server's clock from the response, then runs the OnPreHandle hooks.
    /// </summary>
    public static void PreHandle(KResponse<JsonData> resp)
    {
        KUtil.UpdateNowServerTimestamp(resp.serverTime);
        KUtil.SetServerTimezoneOffset(resp.timezoneOffset);
        if (OnPreHandle != null)
        {
            OnPreHandle(resp);
        }
    }
}
