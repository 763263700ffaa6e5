/*
 * Keeps one chat session for the whole process. Static fields hold the chat server address, the
 * chat KClient, join flags, prices and per-channel message lists. One KChatTools instance, added
 * to the tools client object, runs the network coroutines. OpenPageChatRoom creates the chat
 * client on first use, swaps it in as KClient.Default and logs in. A successful login triggers
 * autoJoin, which registers push handlers, records which channels are joined and loads history.
 * ClosePageChatRoom restores the earlier default. Incoming, historical and locally echoed private
 * messages all go into lists capped at 30. joinFinish marks when the join attempt has ended.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class KChatTools : MonoBehaviour
{
    public const string PVP_SHARE_ID_STR = "*#BR";
    public const string PVP3_SHARE_ID_STR = "*#BRT";

    /// <summary>
    /// Most messages kept per channel; each add method drops the oldest entries beyond this.
    /// </summary>
    private const int MaxMessageCount = 30;
    /// <summary>
    /// Name of the object that holds the chat KClient. It is reused if found and kept across scene
    /// loads.
    /// </summary>
    private const string CHAT_CLIENT_OBJECT_NAME = "__chat__client__";

    public KPageChatRoom pageChatRoom;

    private static KChatTools _mTools = null;

    /// <summary>
    /// Maps a channel name to its messages, oldest first. Each message is a dictionary with time,
    /// channel, playerName, playerId, message and index, plus optional level, avatar, targetId,
    /// targetName and privileges.
    /// </summary>
    private static Dictionary<string, List<Dictionary<string, object>>> _mChatListDatas = new Dictionary<string, List<Dictionary<string, object>>>();
    /// <summary>
    /// Per-channel counter used for the index field. It keeps rising while old messages are trimmed
    /// and restarts only when CleanWithLeaveRoom clears it.
    /// </summary>
    private static Dictionary<string, int> _mChatListIndexs = new Dictionary<string, int>();

    public static string chatHost = string.Empty;
    public static int chatPort = 0;
    /// <summary>
    /// _mChatClient is the chat connection. _mNormalClient remembers the KClient.Default that was
    /// active before the chat client replaced it.
    /// </summary>
    public static KClient _mChatClient = null;
    public static KClient _mNormalClient = null;

    public static int worldChatPrice = 0;

    public static int freeChatCount = 0;

    /// <summary>
    /// Results of the last autoJoin. joinFinish becomes true after a failed login, or once autoJoin
    /// returns whatever its code. The two wait-and-act coroutines at the end poll it.
    /// </summary>
    public static bool joinWorldChannel = false;
    public static bool joinGuildChannel = false;
    public static bool joinPrivateChannel = false;
    public static bool joinFinish = false;

    // ------------------------------------------------------------------
    // 单例工具
    // ------------------------------------------------------------------

    public static KChatTools ShareTools()
    {
        // Lazy singleton. The component lives on the object returned by KClient.ToolsClient, and
        // its coroutines run there.
        if (_mTools == null)
        {
            _mTools = KClient.ToolsClient().AddComponent<KChatTools>();
        }

        return _mTools;
    }

    /// <summary>退出游戏时彻底清理聊天资源</summary>
    public static void CleanWithLogout()
    {
        // Clears data and flags first, then stops, destroys and drops the client reference. A
        // later OpenPageChatRoom therefore builds a new client and logs in again.
        CleanWithLeaveRoom();

        if (_mChatClient != null)
        {
            _mChatClient.Stop();
            GameObject.Destroy(_mChatClient);
            _mChatClient = null;
        }
    }

    /// <summary>离开聊天室时清理数据</summary>
    public static void CleanWithLeaveRoom()
    {
        if (_mChatListDatas != null)
        {
            // Clearing the index map too means numbering restarts at 1 for every channel.
            _mChatListDatas.Clear();
        }
        if (_mChatListIndexs != null)
        {
            _mChatListIndexs.Clear();
        }

        worldChatPrice = 0;

        freeChatCount = 0;

        joinWorldChannel = false;
        joinGuildChannel = false;
        joinPrivateChannel = false;
        joinFinish = false;
    }

    public static void OpenPageChatRoom(GameObject pCRoom)
    {
        // Without a configured host and port, no client is created. The waiting coroutines then
        // see a null _mChatClient and stop waiting at once.
        if (chatHost.CompareTo(string.Empty) == 0 || chatPort == 0) // 没找到对应配置
        {
            return;
        }

        if (pCRoom != null)
        {
            // A null argument keeps the current page reference, so the background helpers can call
            // this without a UI.
            ShareTools().pageChatRoom = pCRoom.GetComponent<KPageChatRoom>();
        }

        if (_mChatClient == null)
        {
            GameObject go = GameObject.Find(CHAT_CLIENT_OBJECT_NAME);
            if (go == null)
            {
                go = new GameObject(CHAT_CLIENT_OBJECT_NAME);
                // DontDestroyOnLoad keeps the chat connection alive across scene changes.
                GameObject.DontDestroyOnLoad(go);
            }

            _mChatClient = go.AddComponent<KClient>();
            _mChatClient.mHost = chatHost;
            _mChatClient.mPort = chatPort;
            _mChatClient.mTimeout = 10;
            KApi.InitClient(_mChatClient);
            // Saves the current default before replacing it, so ClosePageChatRoom can put it back.
            _mNormalClient = KClient.Default;
            KClient.Default = _mChatClient;

            // Login runs only when the client is first created; reopening just swaps the default
            // again.
            ChatConnectorLogin();
        }
        else
        {
            // This guard keeps _mNormalClient from being overwritten with the chat client itself
            // when the page is opened twice without a close.
            if (KClient.Default != _mChatClient)
            {
                _mNormalClient = KClient.Default;
            }
            KClient.Default = _mChatClient;
        }
    }

    public static void ClosePageChatRoom()
    {
        // Restores only while the chat client is still the default, so a repeated close changes
        // nothing.
        if (_mChatClient != null && KClient.Default == _mChatClient)
        {
            KClient.Default = _mNormalClient;
        }
    }

    // ------------------------------------------------------------------
    // 对外便捷方法
    // ------------------------------------------------------------------

    public static void ChatConnectorLogin()
    {
        ShareTools().DoChatConnectorLogin();
    }

    /// <summary>
    /// Leaves all channels; on success ChatAutoLeaveApi clears local data and auto-joins again.
    /// </summary>
    public static void LogoutAndLogin()
    {
        ChatAutoLeave();
    }

    public static void ChatAutoJoin()
    {
        ShareTools().DoChatAutoJoin();
    }

    public static void ChatJoin(string channel)
    {
        ShareTools().DoChatJoin(channel);
    }

    public static void ChatAutoLeave()
    {
        ShareTools().DoChatAutoLeave();
    }

    public static void ChatLeave(string channel)
    {
        ShareTools().DoChatLeave(channel);
    }

    public static void ChatSend(string channel, string content, string target = null, string targetName = null, GameObject callback = null, string func = null)
    {
        ShareTools().DoChatSend(channel, content, target, targetName, callback, func);
    }

    /// <summary>
    /// Returns the live list, not a copy, so callers see later additions and trims. Null means the
    /// channel has received nothing since the last clear.
    /// </summary>
    public static List<Dictionary<string, object>> GetChatListDataWithChannel(string channel)
    {
        List<Dictionary<string, object>> messages;
        if (_mChatListDatas.ContainsKey(channel))
        {
            messages = _mChatListDatas[channel];
        }
        else
        {
            messages = null;
        }

        return messages;
    }

    public static void SendOneMessageToChat(string message, string channel, GameObject callback = null, string func = null)
    {
        ShareTools().DoSendOneMessageToChat(message, channel, callback, func);
    }

    public static void LoginChatWithOutOpenRoom(GameObject callback, string func)
    {
        ShareTools().DoLoginChatWithOutOpenRoom(callback, func);
    }

    // ------------------------------------------------------------------
    // 实例级方法（在 ShareTools 上执行的协程）
    // ------------------------------------------------------------------

    private void DoChatConnectorLogin()
    {
        StartCoroutine(ChatConnectorLoginApi());
    }

    System.Collections.IEnumerator ChatConnectorLoginApi()
    {
        yield return (null);

        Hashtable p = new Hashtable();
        p["accountId"] = KAccount.Instance().id;
        p["long"] = -1; // 长连接标识
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("chatconnector.entryHandler.login", p);

        KResponse<LitJson.JsonData> rs = api.LastResponse();
        // Only code 200 goes on to autoJoin. Any other code ends the attempt with joinFinish true
        // and leaves the join flags unchanged.
        if (rs.code == 200) // successed
        {
            ChatAutoJoin();
        }
        else
        {
            joinFinish = true;
        }
    }

    private void DoChatAutoJoin()
    {
        StartCoroutine(ChatAutoJoinApi());
    }

    System.Collections.IEnumerator ChatAutoJoinApi() // api := Application Programming Interface 应用程序编程接口
    {
        Hashtable p = new Hashtable();
        p["long"] = -1; // 长连接标识
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("chat.chatHandler.autoJoin", p);

        KResponse<LitJson.JsonData> rs = api.LastResponse();

        if (rs.code == 200) // successed
        {
            // 设置长连接接收
            int cRoute = KApi.GetRouteId("onChat");
            // Push handlers for chat and kick routes are registered on each successful autoJoin,
            // including the one after a relogin.
            _mChatClient.AddRoute(cRoute, OnChatReceive);
            int kRoute = KApi.GetRouteId("onKick");
            _mChatClient.AddRoute(kRoute, OnKickReceive);

            // A missing channelList clears both flags. Otherwise each flag is set by whether its
            // global or guild key is present.
            if (KPersist.ContainsKey(rs.data, "channelList"))
            {
                if (KPersist.ContainsKey(rs.data["channelList"], "global"))
                {
                    joinWorldChannel = true;
                }
                else
                {
                    joinWorldChannel = false;
                }

                if (KPersist.ContainsKey(rs.data["channelList"], "guild"))
                {
                    joinGuildChannel = true;
                }
                else
                {
                    joinGuildChannel = false;
                }
            }
            else
            {
                joinWorldChannel = false;
                joinGuildChannel = false;
            }

            if (KPersist.ContainsKey(rs.data, "chatList"))
            {
                if (KPersist.ContainsKey(rs.data["chatList"], "worldMsg"))
                {
                    LitJson.JsonData msgList = rs.data["chatList"]["worldMsg"];
                    if (msgList.IsArray)
                    {
                        for (int i = 0; i < msgList.Count; i++)
                        {
                            LitJson.JsonData msg = rs.data["chatList"]["worldMsg"][i];
                            // Each history entry is re-parsed into a standalone JsonData before
                            // AddChatDataToList copies its fields into a plain dictionary.
                            msg = LitJson.JsonMapper.ToObject(msg.ToJson());
                            AddChatDataToList(msg, "world");
                        }
                    }

                    KChatLatest.updateWorldLatest();
                }

                if (KPersist.ContainsKey(rs.data["chatList"], "guildMsg"))
                {
                    LitJson.JsonData msgList = rs.data["chatList"]["guildMsg"];
                    if (msgList.IsArray)
                    {
                        for (int i = 0; i < msgList.Count; i++)
                        {
                            LitJson.JsonData msg = rs.data["chatList"]["guildMsg"][i];
                            msg = LitJson.JsonMapper.ToObject(msg.ToJson());
                            AddChatDataToList(msg, "guild");
                        }
                    }

                    KChatLatest.updateGuildLatest();
                }

                // Offline history is stored on the private channel, which fills the target fields
                // with the local player.
                if (KPersist.ContainsKey(rs.data["chatList"], "offLineMsg"))
                {
                    LitJson.JsonData msgList = rs.data["chatList"]["offLineMsg"];
                    if (msgList.IsArray)
                    {
                        for (int i = 0; i < msgList.Count; i++)
                        {
                            LitJson.JsonData msg = rs.data["chatList"]["offLineMsg"][i];
                            msg = LitJson.JsonMapper.ToObject(msg.ToJson());
                            AddChatDataToList(msg, "private");
                        }
                    }
                }

                if (pageChatRoom != null)
                {
                    pageChatRoom.UpdateChatList();
                }
            }

            // When these keys are absent, price and free count keep their previous values, which
            // are 0 after a clean.
            if (KPersist.ContainsKey(rs.data, "worldChatSoul"))
            {
                worldChatPrice = KPersist.AsInt(rs.data["worldChatSoul"]);
            }

            if (KPersist.ContainsKey(rs.data, "freeChatCount"))
            {
                freeChatCount = KPersist.AsInt(rs.data["freeChatCount"]);
            }

            if (pageChatRoom != null)
            {
                pageChatRoom.UpdatePage();
            }
        }

        // Set even when autoJoin fails, so waiting coroutines stop blocking once the attempt ends.
        joinFinish = true;
    }

    private void DoChatJoin(string channel)
    {
        StartCoroutine(ChatJoinApi(channel));
    }

    System.Collections.IEnumerator ChatJoinApi(string channel)
    {
        Hashtable p = new Hashtable();
        p["channel"] = channel;
        p["long"] = -1; // 长连接标识
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("chat.chatHandler.join", p);

        KResponse<LitJson.JsonData> rs = api.LastResponse();
    }

    private void DoChatAutoLeave()
    {
        StartCoroutine(ChatAutoLeaveApi());
    }

    System.Collections.IEnumerator ChatAutoLeaveApi()
    {
        Hashtable p = new Hashtable();
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("chat.chatHandler.autoLeave", p);

        // On a failed leave, nothing is cleared and no rejoin is attempted.
        KResponse<LitJson.JsonData> rs = api.LastResponse();

        if (rs.code == 200) // successed
        {
            CleanWithLeaveRoom();
            ChatAutoJoin();
        }
    }

    private void DoChatLeave(string channel)
    {
        StartCoroutine(ChatLeaveApi(channel));
    }

    System.Collections.IEnumerator ChatLeaveApi(string channel)
    {
        Hashtable p = new Hashtable();
        p["channel"] = channel;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("chat.chatHandler.leave", p);

        // After a successful leave, autoJoin refreshes the flags and appends history to the lists,
        // which were not cleared here.
        KResponse<LitJson.JsonData> rs = api.LastResponse();

        if (rs.code == 200) // successed
        {
            ChatAutoJoin();
        }
    }

    private void DoChatSend(string channel, string content, string target = null, string targetName = null, GameObject callback = null, string func = null)
    {
        StartCoroutine(ChatSendApi(channel, content, target, targetName, callback, func));
    }

    System.Collections.IEnumerator ChatSendApi(string channel, string content, string target = null, string targetName = null, GameObject callback = null, string func = null)
    {
        Hashtable p = new Hashtable();
        p["channel"] = channel;
        p["content"] = content;
        if (target != null)
        {
            p["target"] = target;
        }
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("chat.chatHandler.send", p);

        KResponse<LitJson.JsonData> rs = api.LastResponse();
        // Code 3004 is handled the same way as 200.
        if (rs.code == 200 || rs.code == 3004) // successed
        {
            if (rs.data != null)
            {
                if (KPersist.ContainsKey(rs.data, "soul"))
                {
                    int soul = KPersist.AsInt(rs.data["soul"]);
                    // The soul value reported by the server overwrites the player's value.
                    KPlayer.Instance().soul = soul;
                }
                if (KPersist.ContainsKey(rs.data, "freeChatCount"))
                {
                    freeChatCount = KPersist.AsInt(rs.data["freeChatCount"]);
                    if (pageChatRoom != null)
                    {
                        pageChatRoom.UpdatePage();
                    }
                }
            }

            if (pageChatRoom != null)
            {
                pageChatRoom.SendMessageDown();
            }

            // 私聊信息加入聊天列表
            if (target != null)
            {
                // The sent private message is added locally, with the local player as author and
                // the given target as recipient.
                AddChatDataToPrivateList(content, target, targetName);
                if (pageChatRoom != null)
                {
                    pageChatRoom.UpdateChatList();
                }
            }

            // 回调
            if (callback != null && func != null)
            {
                // DontRequireReceiver means a missing method on the callback object is ignored.
                callback.SendMessage(func, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    void OnChatReceive(object o)
    {
        // Pushed data arrives as a KRequest, and a null RawResponse is ignored. Code 3000 payloads
        // are stored under the channel named inside them, and both latest-message views are
        // refreshed. Code 3006 triggers a full leave and rejoin.
        KRequest req = o as KRequest;
        if (req.RawResponse != null)
        {
            KResponse<LitJson.JsonData> rs = req.Unserialize();
            if (rs.code == 3000)
            {
                AddChatDataToList(rs);
                KChatLatest.updateWorldLatest();
                KChatLatest.updateGuildLatest();
                if (pageChatRoom != null)
                {
                    pageChatRoom.UpdateChatList();
                }
            }
            else if (rs.code == 3006)
            {
                KDebug.Log("rs.code == 3006");
                LogoutAndLogin();
            }
        }
    }

    void OnKickReceive(object o)
    {
        KDebug.Log("~!~!~!");
    }

    void AddChatDataToList(KResponse<LitJson.JsonData> rs)
    {
        // The fields channel, serverTime, name, player and message are read without a presence
        // check, unlike level, avatar and privileges.
        string channel = rs.data["channel"].ToString();
        List<Dictionary<string, object>> messages = GetChatListDataWithChannel(channel);
        if (messages == null)
        {
            messages = new List<Dictionary<string, object>>();
            _mChatListDatas[channel] = messages;
        }

        if (!_mChatListIndexs.ContainsKey(channel))
        {
            _mChatListIndexs[channel] = 0;
        }
        // For example, the first world message gets index 1. After 40 messages, the list holds
        // indexes 11 to 40.
        int index = _mChatListIndexs[channel];

        index++;
        _mChatListIndexs[channel] = index;

        Dictionary<string, object> dic = new Dictionary<string, object>();
        dic["time"] = rs.data["serverTime"].ToString();
        dic["channel"] = channel;
        dic["playerName"] = rs.data["name"].ToString();
        dic["playerId"] = rs.data["player"].ToString();
        dic["message"] = rs.data["message"].ToString();
        dic["index"] = index.ToString();
        if (KPersist.ContainsKey(rs.data, "level"))
        {
            dic["level"] = rs.data["level"].ToString();
        }
        if (KPersist.ContainsKey(rs.data, "avatar"))
        {
            dic["avatar"] = rs.data["avatar"].ToString();
        }
        // Pushed private messages are addressed to the local player, so the target fields come
        // from KPlayer. Guild messages also copy privileges when present.
        if (channel.CompareTo("private") == 0)
        {
            dic["targetId"] = KPlayer.Instance().id;
            dic["targetName"] = KPlayer.Instance().name;
        }
        else if (channel.CompareTo("guild") == 0)
        {
            if (KPersist.ContainsKey(rs.data, "privileges"))
            {
                dic["privileges"] = rs.data["privileges"].ToString();
            }
        }

        messages.Add(dic);

        // Trimming from the front keeps the newest 30. Since every add trims, each call removes at
        // most one entry.
        while (messages.Count > MaxMessageCount)
        {
            messages.RemoveAt(0);
        }
    }

    void AddChatDataToPrivateList(string content, string target, string targetName)
    {
        string channel = "private";
        List<Dictionary<string, object>> messages = GetChatListDataWithChannel(channel);
        if (messages == null)
        {
            messages = new List<Dictionary<string, object>>();
            _mChatListDatas[channel] = messages;
        }

        if (!_mChatListIndexs.ContainsKey(channel))
        {
            _mChatListIndexs[channel] = 0;
        }
        int index = _mChatListIndexs[channel];

        index++;
        _mChatListIndexs[channel] = index;

        Dictionary<string, object> dic = new Dictionary<string, object>();
        // Uses KUtil.NowServerTimestamp because no server payload carries a time for a locally
        // added message.
        dic["time"] = KUtil.NowServerTimestamp().ToString();
        dic["channel"] = channel;
        dic["playerName"] = KPlayer.Instance().name;
        dic["playerId"] = KPlayer.Instance().id;
        dic["message"] = content;
        dic["index"] = index.ToString();
        dic["level"] = KPlayer.Instance().level.ToString();
        dic["avatar"] = KPlayer.Instance().avatar.ToString();
        dic["targetId"] = target;
        dic["targetName"] = targetName;

        messages.Add(dic);

        while (messages.Count > MaxMessageCount)
        {
            messages.RemoveAt(0);
        }
    }

    /// <summary>
    /// Same shape as the push version, but history entries use the keys time and playerId instead
    /// of serverTime and player, and the caller supplies the channel.
    /// </summary>
    void AddChatDataToList(LitJson.JsonData dataJson, string channel)
    {
        List<Dictionary<string, object>> messages = GetChatListDataWithChannel(channel);
        if (messages == null)
        {
            messages = new List<Dictionary<string, object>>();
            _mChatListDatas[channel] = messages;
        }

        if (!_mChatListIndexs.ContainsKey(channel))
        {
            _mChatListIndexs[channel] = 0;
        }
        int index = _mChatListIndexs[channel];

        index++;
        _mChatListIndexs[channel] = index;

        Dictionary<string, object> dic = new Dictionary<string, object>();
        dic["time"] = dataJson["time"].ToString();
        dic["channel"] = channel;
        dic["playerName"] = dataJson["name"].ToString();
        dic["playerId"] = dataJson["playerId"].ToString();
        dic["message"] = dataJson["message"].ToString();
        dic["index"] = index.ToString();
        if (KPersist.ContainsKey(dataJson, "level"))
        {
            dic["level"] = dataJson["level"].ToString();
        }
        if (KPersist.ContainsKey(dataJson, "avatar"))
        {
            dic["avatar"] = dataJson["avatar"].ToString();
        }
        if (channel.CompareTo("private") == 0)
        {
            dic["targetId"] = KPlayer.Instance().id;
            dic["targetName"] = KPlayer.Instance().name;
        }
        else if (channel.CompareTo("guild") == 0)
        {
            if (KPersist.ContainsKey(dataJson, "privileges"))
            {
                dic["privileges"] = dataJson["privileges"].ToString();
            }
        }

        messages.Add(dic);

        while (messages.Count > MaxMessageCount)
        {
            messages.RemoveAt(0);
        }
    }

    private void DoSendOneMessageToChat(string message, string channel, GameObject callback = null, string func = null)
    {
        StartCoroutine(SendOneMeesageApi(message, channel, callback, func));
    }

    System.Collections.IEnumerator SendOneMeesageApi(string message, string channel, GameObject callback = null, string func = null)
    {
        // Opens the session without a page and waits until the join attempt ends or no client
        // exists. It sends only to a joined channel, then restores the default client.
        OpenPageChatRoom(null);
        while (!joinFinish && _mChatClient != null)
        {
            yield return (null);
        }

        // && binds tighter than ||, so this means world and joined, or guild and joined. Any other
        // channel is not sent and its callback never fires.
        if ((channel == "world") && joinWorldChannel || (channel == "guild") && joinGuildChannel)
        {
            ChatSend(channel, message, null, null, callback, func);
        }

        // ChatSend only starts a coroutine, so the default client is restored before the send
        // response arrives.
        ClosePageChatRoom();
    }

    private void DoLoginChatWithOutOpenRoom(GameObject callback, string func)
    {
        StartCoroutine(LoginChatWithOutOpenRoomApi(callback, func));
    }

    System.Collections.IEnumerator LoginChatWithOutOpenRoomApi(GameObject callback, string func)
    {
        OpenPageChatRoom(null);
        while (!joinFinish && _mChatClient != null)
        {
            yield return (null);
        }

        // Restores the default client as soon as the join attempt ends, leaving the chat client
        // connected in the background.
        ClosePageChatRoom();

        // The callback fires whether or not login and join succeeded; callers can read joinFinish
        // and the join flags to tell.
        if (callback != null && func != null)
        {
            callback.SendMessage(func, SendMessageOptions.DontRequireReceiver);
        }
    }
}
