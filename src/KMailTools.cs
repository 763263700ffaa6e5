/*
 * Caches the player's mail list and wraps the server's mail list, read and remove requests. Static
 * entry points forward to one component instance attached to KClient's tools object, which runs
 * the request coroutines. Results reach a caller through SendMessage to an optional GameObject and
 * method name. The list is fetched again only when no cache exists, the two unread counts differ,
 * or KAPITimeManager reports that the list's interval has passed; otherwise the cache is returned.
 * Read and deleted ids build up in static lists, and CleanWithLogout resets all of this state.
 */
using LitJson;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
public class KMailTools : MonoBehaviour
{

    private static KMailTools _mTools = null;

    public static KMailTools ShareTools()
    {
        if (_mTools == null)
        {
            // The component is added on first use and lives as long as that tools object.
            _mTools = KClient.ToolsClient().AddComponent<KMailTools>();
        }
        return _mTools;
    }

    /// <summary>
    /// The id lists are cleared rather than replaced, so lists already handed out by the getters
    /// stay the same objects, now empty.
    /// </summary>
    public static void CleanWithLogout()
    {
        _mMailsData = null;
        if (_mReadIds != null)
            _mReadIds.Clear();
        if (_mDeleteIds != null)
            _mDeleteIds.Clear();
        _mUnReadMailCount = 0;
        _mUnReadMailNativeCount = 0;
    }

    // Get 邮件列表
    public static void GetMailListData(GameObject obj = null, string func = null)
    {
        ShareTools().DoGetMailListData(obj, func);
    }

    public static JsonData GetMailsData()
    {
        return _mMailsData;
    }

    public static void OpenPageMail()
    {
        // The result goes to this component's own OpenPageMailCallback, which opens the mail list
        // UI.
        GetMailListData(ShareTools().gameObject, "OpenPageMailCallback");
    }

    // 阅读一封邮件
    public static void ReceiveAttachment(int readMailId, bool needDelete, GameObject obj = null, string func = null)
    {
        ShareTools().DoReceiveAttachment(readMailId, needDelete, obj, func);
    }

    // 删除一封邮件
    public static void DeleteMail(int deleteMailId, GameObject obj = null, string func = null)
    {
        ShareTools().DoDeleteMail(deleteMailId, obj, func);
    }

    // 已经读过的邮件id
    public static List<int> GetHasReadList()
    {
        // Created lazily. Callers receive the live shared list, so anything they add changes the
        // shared state.
        if (_mReadIds == null)
            _mReadIds = new List<int>();

        return _mReadIds;
    }
    //已经删除过的邮件id
    public static List<int> GetHasDeleteList()
    {
        if (_mDeleteIds == null)
            _mDeleteIds = new List<int>();

        return _mDeleteIds;
    }

    public static int GetUnReadMailCount()
    {
        return _mUnReadMailCount;
    }

    public static void SetUnReadMailCount(int c)
    {
        _mUnReadMailCount = c;
    }

    public static int GetUnReadMailNativeCount()
    {
        return _mUnReadMailNativeCount;
    }

    public static void SetUnReadMailNativeCount(int c)
    {
        _mUnReadMailNativeCount= c;
    }

    // 需要内存变量的数据
    static JsonData _mMailsData = null;
    static List<int> _mReadIds = null;
    static List<int>_mDeleteIds = null;
    /// <summary>
    /// When this count and the native count differ, CheckNeedUpdateMailList forces a fetch. Besides
    /// the logout reset, the setters are the only code here that changes them.
    /// </summary>
    static int _mUnReadMailCount=0;
    static int _mUnReadMailNativeCount=0;

    #region for MailList

    private void DoGetMailListData(GameObject obj = null, string  func = null)
    {
        if (CheckNeedUpdateMailList())
        {
            StartCoroutine(GetMailListDataApi(obj, func));
        }
        else
        {
            DoCallBack(_mMailsData, obj, func);
        }
    }

    IEnumerator GetMailListDataApi(GameObject obj = null, string func = null)
    {
        Hashtable args = new Hashtable();

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.mailHandler.list", args);

        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code == 200)
        {
            KDebug.Log("get mail list success!");
            if (rs.data != null)
            {
                // Null data keeps the old cache. The callback below then gets null, which
                // DoCallBack skips.
                _mMailsData = rs.data;
            }

            DoCallBack(rs.data, obj, func);
        }
        else
        {
            // On a non-200 code the cache stays unchanged and the caller receives no callback.
            KDebug.Log("get mail list error!");
        }
    }

    void DoCallBack(object o, GameObject obj = null, string func = null)
    {
        if (obj != null && o != null)
        {
            // DontRequireReceiver makes a missing method on obj a silent no-op.
            obj.SendMessage(func, o, SendMessageOptions.DontRequireReceiver);
        }
    }

    void OpenPageMailCallback(object o)
    {
        if (o != null)
        {
            JsonData jd = (JsonData)o;
            KMainUI.OpenMailList(jd);
        }
    }

    bool CheckNeedUpdateMailList()
    {
        if (_mMailsData == null)
            return true;

        if (GetUnReadMailCount() != GetUnReadMailNativeCount())
            return true;

        // The time check is reached only when a cache exists and the counts match.
        if (KAPITimeManager.GetIsTimeUpWithApiKey("logic.mailHandler.list"))
            return true;

        return false;
    }

    #endregion


    #region for Receive mail attachment

    void DoReceiveAttachment(int readMailId, bool needDelete, GameObject obj = null, string func = null)
    {
        StartCoroutine(ReceiveAttachmentApi(readMailId, needDelete, obj, func));
    }

    IEnumerator ReceiveAttachmentApi(int readMailId, bool needDelete, GameObject obj = null, string func = null)
    {
        Hashtable args = new Hashtable();
        args["mail"] = readMailId;

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.mailHandler.read", args);

        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code == 200)
        {
            // The id is recorded as read and bonuses in the response are applied before either the
            // delete or the callback.
            GetHasReadList().Add(readMailId);
            KBonusTools.GetBonusWithBonusListJson(rs.data);
            // 是否阅读后删除
            if (needDelete)
            {
                // With needDelete, the caller's callback comes from the remove request instead,
                // carrying the remove response rather than the read response.
                DoDeleteMail(readMailId, obj, func);
            }
            else
            {
                DoCallBack(rs.data, obj, func);
            }
        }
        else if (rs.code == 5003)
        {
            // Code 5003 is treated as the mail already being gone. The id joins the deleted list,
            // and the caller gets the string "5003" instead of JsonData.
            GetHasDeleteList().Add(readMailId);
            DoCallBack(5003.ToString(), obj, func);
            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_mail_19"));
        }
        else
        {
            KDebug.Log("read mail error ! mail Id = " + readMailId);
        }
    }

    #endregion

    #region for delete mail

    void DoDeleteMail(int deleteMailId, GameObject obj = null, string func = null)
    {
        StartCoroutine(DeleteMailApi(deleteMailId, obj, func));
    }

    IEnumerator DeleteMailApi(int deleteMailId, GameObject obj = null, string func = null)
    {
        Hashtable args = new Hashtable();
        List<int> mails = new List<int>();
        // Ids go out as a list, here with one element. The list is stored in args before Add, but
        // it is the same object, so the request sees the id.
        args["mail"] = mails;
        mails.Add(deleteMailId);

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.mailHandler.remove", args);

        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code == 200)
        {
            GetHasDeleteList().Add(deleteMailId);
            DoCallBack(rs.data, obj, func);
        }
        else
        {
            KDebug.Log("delete mail error ! mail Id = " + deleteMailId);
        }
    }

    #endregion
}
