using UnityEngine;
using System.Collections;
using LitJson;

/// <summary>
/// One request on the client that is KClient.Default when Request is called. The returned
/// coroutine ends once the reply has arrived and KApi.PreHandle has run on it, and a failure that the message
/// table explains has been shown.
/// </summary>
public class KConnectorApi
{
    // An empty reply (code 0) until the first request's reply arrives.
    private KResponse<JsonData> mLastResponse = new KResponse<JsonData>();

    public Coroutine Request(string route, object param = null)
    {
        KClient client = KClient.Default;
        return client.StartCoroutine(DoRequest(client, route, param));
    }

    public KResponse<JsonData> LastResponse()
    {
        return mLastResponse;
    }

    private IEnumerator DoRequest(KClient client, string route, object param)
    {
        KRequest r = KApi.CreateRequest(route, param);
        yield return client.WaitForResponse(r);
        mLastResponse = r.Unserialize();
        KApi.PreHandle(mLastResponse);
        // The route's last reply, from which KAPITimeManager counts when its data is due again.
        if (mLastResponse.code == 200)
            KAPITimeManager.SetUpdateServerTimeWithApiKey(route, mLastResponse.serverTime);
        // A code that the message table explains is shown to the player.
        if (mLastResponse.code != 200 && KConfig.messages != null && KConfig.messages.ContainsKey(mLastResponse.code.ToString()))
            KMainUI.NetworkAPICodeErrorPopup(mLastResponse.code);
    }
}
