/*
 * Client side of in-app purchases: it fetches the player's purchase index from the server, starts
 * store purchases, sends store receipts to the server and reports results to UI objects through
 * SendMessage with method names. One component, created on demand by ShareTools, runs the
 * coroutines, while the fetched data lives in static fields shared by the static helpers;
 * CleanWithLogout resets most of them. A purchase runs in order: PurchaseWithProductId stores the
 * product id and callback targets, then GetReceiptCallback, PurchaseFailedCallback or
 * WaitFatherAccountCallback reports to those stored targets. Until GetPurchaseIndex succeeds, the
 * age-type checks see zeros and nulls and so apply no limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using UnityEngine;
using System.Linq;
using LitJson;

public class KPurchaseTools : MonoBehaviour
{
    /// <summary>
    /// Success target and method name for the purchase in progress; they are set by
    /// DoPurchaseWithProductId and not cleared afterwards, so each new purchase overwrites them and
    /// later callbacks reach the last stored target.
    /// </summary>
    GameObject _currentPurchaseObj = null;
    string _currentPurchaseCallback = null;
    /// <summary>
    /// Failure target and method name, read only by DoPurchaseFailedCallback.
    /// </summary>
    GameObject _currentPurchaseFailObj = null;
    string _currentPurchaseFailCallback = null;

    static KPurchaseTools _mTools = null;
    static JsonData _mBonusFileData = null;
    static JsonData _mProductListData = null;
    static int _mTotalPurchaseSoul = 0;
    /// <summary>
    /// Raw index response; UpdateHasBuyCountInfos reads the per-product counts from it, so it must
    /// be set first.
    /// </summary>
    static JsonData _mIndexDatas = null;
    /// <summary>
    /// Product id of the purchase in progress; the purchase API and the name and price lookups read
    /// it, and a successful purchase clears it.
    /// </summary>
    static string _selectedPurchaseProductId = null;
    /// <summary>
    /// Per-product purchase counts, filled from the index and raised by one after each successful
    /// purchase so they are current before the next index fetch.
    /// </summary>
    static Dictionary<String, int> _currentHasBuyCount = new Dictionary<String, int>();
    /// <summary>
    /// This month's spending as last reported by the index; DoCheckCanPurchaseAtNowAgeType treats
    /// it as zero once a new month has started.
    /// </summary>
    static int _monthlyPurchaseValue = 0;
    /// <summary>
    /// Map from age type, as a string key, to a monthly spending limit.
    /// </summary>
    static JsonData _purchaseLimit = null;
    static int _lastChooseAgeTypeTime = 0;
    static int _lastPurchaseTime = 0;
    static int _chooseAgeTypeCount = 0;

    /// <summary>
    /// Adds the component to the tools object on first use; later calls return the same instance,
    /// so all coroutines and stored callback targets belong to it.
    /// </summary>
    public static KPurchaseTools ShareTools()
    {
        if (_mTools == null)
        {
            _mTools = KClient.ToolsClient().AddComponent<KPurchaseTools>();
        }
        return _mTools;
    }

    /// <summary>
    /// Clears the cached server data and product list on logout; the selected product id and the
    /// stored callback targets are left as they are.
    /// </summary>
    public static void CleanWithLogout()
    {
        _mBonusFileData = null;
        _mProductListData = null;
        _mTotalPurchaseSoul = 0;
        _mIndexDatas = null;
        if (_currentHasBuyCount != null) {
            _currentHasBuyCount.Clear();
        }
        _monthlyPurchaseValue = 0;
        _purchaseLimit = null;
        _lastChooseAgeTypeTime = 0;
        _lastPurchaseTime = 0;
        _chooseAgeTypeCount = 0;
    }

    public static void GetPurchaseIndex(GameObject obj = null, string func = null)
    {
        ShareTools().DoGetPurchaseIndex(obj, func);
    }

    public static void PurchaseWithProductId(string pId, GameObject obj = null, string func = null, GameObject fobj = null, string ffunc = null)
    {
        ShareTools().DoPurchaseWithProductId(pId, obj, func, fobj, ffunc);
    }

    public static void GetReceiptCallback(string receipt, GameObject obj = null, string func = null)
    {
        ShareTools().DoGetReceiptCallback(receipt, obj, func);
    }

    public static void PurchaseFailedCallback(string error, GameObject obj = null, string func = null)
    {
        ShareTools().DoPurchaseFailedCallback(error, obj, func);
    }

    public static void WaitFatherAccountCallback(GameObject obj = null, string func = null)
    {
        ShareTools().DoWaitFatherAccountCallback(obj, func);
    }

    public static JsonData GetProductList()
    {
        return ShareTools().DoGetProductList();
    }

    /// <summary>
    /// Example: with 50 soul and needSoul 80 it opens the purchase page and returns false; an equal
    /// amount passes.
    /// </summary>
    public static bool CheckSoulIsEnough(int needSoul)
    {
        if (KPlayer.Instance().soul >= needSoul)
        {
            return true;
        }
        KMainUI.OpenPagePurchase();
        return false;
    }

    //  0:月卡有效（10日以上）
    //  1:月卡已超时
    //  2:月卡即将到期（10日内）
    public static int CheckCanBuyMonthCard()
    {
        int mcet = KPlayer.Instance().monthCardExpireTime;
        int nst = KUtil.NowServerTimestamp();
        // 864000 seconds is 10 days, so a card that expires within the next ten days returns 2.
        if (nst >= mcet)
        {
            return 1;
        } else if (nst + 864000 >= mcet)
        {
            return 2;
        }
        return 0;
    }

    /// <summary>
    /// The first time a positive expiry is found to have passed it is zeroed and the player's saved
    /// times are reset; later calls still return true but skip the reset.
    /// </summary>
    public static bool CheckMonthCardIsExpire()
    {
        int mcet = KPlayer.Instance().monthCardExpireTime;
        int nst = KUtil.NowServerTimestamp();
        if (nst >= mcet)
        {
            if (mcet > 0) {
                KPlayer.Instance().monthCardExpireTime = 0;
                KPlayer.Instance().ResetSavedTimes();
            }
            return true;
        }
        return false;
    }

    //  剩余时间
    public static int GetMonthCardLeftTime()
    {
        int mcet = KPlayer.Instance().monthCardExpireTime;
        int nst = KUtil.NowServerTimestamp();
        int t = mcet - nst;
        if (t > 0) {
            return t;
        }
        return 0;
    }

    //  剩余天数
    public static int GetMonthCardLeftDay()
    {
        int t = GetMonthCardLeftTime();
        if (t <= 0) {
            return -1;
        }

        // Whole days by integer division: 129600 seconds (1.5 days) gives 1, less than a day gives
        // 0, and -1 means no time left.
        int d = t / 86400;
        return d;
    }

    public static int GetTotalPurchaseSoul()
    {
        return _mTotalPurchaseSoul;
    }

    public static int CheckHasBuyWithProductId(string pId)
    {
        if (_currentHasBuyCount.ContainsKey(pId))
        {
            return _currentHasBuyCount[pId];
        }
        return 0;
    }

    /// <summary>
    /// Rebuilds the counts from scratch; it does nothing until an index has been fetched.
    /// </summary>
    public static void UpdateHasBuyCountInfos()
    {
        if (_mIndexDatas == null)
        {
            return;
        }

        _currentHasBuyCount.Clear();
        foreach (DictionaryEntry d in (IOrderedDictionary)_mIndexDatas)
        {
            String productId = d.Key.ToString();
            // These keys hold account data rather than product counts, so they are skipped; any
            // other key whose value parses as an int is stored as a product id.
            if (productId.Equals("soul") ||
                productId.Equals("monthlySoul") ||
                productId.Equals("lastPurchaseTime") ||
                productId.Equals("ageType") ||
                productId.Equals("lastChooseAgeTypeTime") ||
                productId.Equals("purchaseLimit")) {
                continue;
            }
            String cs = d.Value.ToString();
            int c = 0;
            if (int.TryParse(cs, out c))
            {
                _currentHasBuyCount[productId] = c;
            }
        }
    }

    /// <summary>
    /// Fetches the index first so the page opens with fresh counts and limits; the reply goes by
    /// SendMessage to OpenPagePurchaseCallback on this component.
    /// </summary>
    public static void OpenPagePurchase()
    {
        GetPurchaseIndex(ShareTools().gameObject, "OpenPagePurchaseCallback");
    }

    public static bool CheckCanPurchaseAtNowAgeType(int thisPrice)
    {
        return ShareTools().DoCheckCanPurchaseAtNowAgeType(thisPrice);
    }

    public static void SelectAgeType(int type, GameObject obj = null, string func = null)
    {
        ShareTools().DoSelectAgeType(type, obj, func);
    }

    public static bool CheckCanSelectAgeType()
    {
        return ShareTools().DoCheckCanSelectAgeType();
    }

    /// <summary>
    /// Returns JPY for every language.
    /// </summary>
    public static string GetPriceCurrency()
    {
        switch (KConfig.language) {
        case Language.jp:
            return "JPY";
        default:
            return "JPY";
        }
    }

    /// <summary>
    /// Scans the product list for the entry whose productId equals the selected purchase id and
    /// returns its name, or an empty string if none matches.
    /// </summary>
    public static string GetProductNameWithId(string pId)
    {
        JsonData pDatas = GetProductList();
        foreach (DictionaryEntry d in (IOrderedDictionary)pDatas)
        {
            JsonData pdc = (JsonData)d.Value;
            if (pdc.ContainsKey("productId") &&
                pdc["productId"].ToString().Equals(_selectedPurchaseProductId) &&
                pdc.ContainsKey("name"))
            {
                return pdc["name"].ToString();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Same scan as the name lookup, returning the entry's price, or 0.0 if none matches.
    /// </summary>
    public static double GetProductPriceWithId(string pId)
    {
        JsonData pDatas = GetProductList();
        foreach (DictionaryEntry d in (IOrderedDictionary)pDatas)
        {
            JsonData pdc = (JsonData)d.Value;
            if (pdc.ContainsKey("productId") &&
                pdc["productId"].ToString().Equals(_selectedPurchaseProductId) &&
                pdc.ContainsKey("price"))
            {
                return pdc["price"].AsDouble();
            }
        }
        return 0.0;
    }

    void DoGetPurchaseIndex(GameObject obj = null, string func = null)
    {
        StartCoroutine(GetPurchaseIndexApi(obj, func));
    }

    IEnumerator GetPurchaseIndexApi(GameObject obj = null,string func = null)
    {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.purchaseHandler.index", null);

        KResponse<JsonData> res = api.LastResponse();
        // On a non-200 reply it stops without touching the cached data and without calling back.
        if (res.code != 200)
        {
            yield break;
        }

        _mIndexDatas = res.data;
        UpdateHasBuyCountInfos();

        // Each field falls back to 0 or null when the reply lacks its key, so values from an
        // earlier reply are not kept.
        if (res.data.ContainsKey("soul"))
        {
            _mTotalPurchaseSoul = res.data["soul"].AsInt();
        } else {
            _mTotalPurchaseSoul = 0;
        }

        if (res.data.ContainsKey("ageType"))
        {
            KAccount.Instance().ageType = res.data["ageType"].AsInt();
        } else {
            KAccount.Instance().ageType = 0;
        }

        if (res.data.ContainsKey("lastPurchaseTime"))
        {
            _lastPurchaseTime = res.data["lastPurchaseTime"].AsInt();
        } else {
            _lastPurchaseTime = 0;
        }

        if (res.data.ContainsKey("lastChooseAgeTypeTime"))
        {
            _lastChooseAgeTypeTime = res.data["lastChooseAgeTypeTime"].AsInt();
        } else {
            _lastChooseAgeTypeTime = 0;
        }

        if (res.data.ContainsKey("monthlyPurchaseValue"))
        {
            _monthlyPurchaseValue = res.data["monthlyPurchaseValue"].AsInt();
        } else {
            _monthlyPurchaseValue = 0;
        }

        if (res.data.ContainsKey("chooseAgeTypeCount"))
        {
            _chooseAgeTypeCount = res.data["chooseAgeTypeCount"].AsInt();
        } else {
            _chooseAgeTypeCount = 0;
        }

        if (res.data.ContainsKey("purchaseLimit"))
        {
            _purchaseLimit = res.data["purchaseLimit"];
        } else {
            _purchaseLimit = null;
        }

        if (obj != null && func != null)
        {
            // The caller receives the whole index data; a missing receiver method is ignored.
            obj.SendMessage(func, res.data, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Records the product and both callback targets before starting the store purchase, because
    /// the result arrives later through the receipt, failure or wait callbacks, which read these
    /// fields.
    /// </summary>
    void DoPurchaseWithProductId(string pId, GameObject obj = null, string func = null, GameObject fobj = null, string ffunc = null)
    {
        _selectedPurchaseProductId = pId;
        _currentPurchaseObj = obj;
        _currentPurchaseCallback = func;
        _currentPurchaseFailObj = fobj;
        _currentPurchaseFailCallback = ffunc;

        KIAPManager.ShareManager().Purchase(pId);
    }

    void DoGetReceiptCallback(string receipt, GameObject obj = null, string func = null)
    {
        StartCoroutine(PurchaseWithProductIdApi(receipt, obj, func));
    }

    IEnumerator PurchaseWithProductIdApi(string receipt, GameObject obj = null, string func = null)
    {
        Hashtable p = new Hashtable();
        // In test mode the server gets the product id instead of a receipt.
        if (KConfig.enablePurchaseTest) {
            p["productId"] = _selectedPurchaseProductId;
        } else {
            p["receipt"] = receipt;
        }

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.purchaseHandler.purchase", p);

        KResponse<JsonData> rs = api.LastResponse();

        if (rs.code == 200)
        {
            // These lookups match on _selectedPurchaseProductId, so they must run before it is
            // cleared below.
            KDebug.Log(GetProductNameWithId(_selectedPurchaseProductId));
            KDebug.Log(GetPriceCurrency());
            KDebug.Log(GetProductPriceWithId(_selectedPurchaseProductId).ToString());
            if (!KConfig.enablePurchaseTest) {
                // The payment event is sent only for real purchases, with a quantity of 1.
                KPartytrack.sendPayment(GetProductNameWithId(_selectedPurchaseProductId),
                    1,
                    GetPriceCurrency(),
                    GetProductPriceWithId(_selectedPurchaseProductId));
            }
            if (rs.data.ContainsKey("soul"))
            {
                int newSoul = rs.data["soul"].AsInt();
                KPlayer.Instance().soul = newSoul;
            }
            if (rs.data.ContainsKey("otherInfo"))
            {
                if (rs.data["otherInfo"].ContainsKey("vipLv"))
                {
                    int newVip = rs.data["otherInfo"]["vipLv"].AsInt();
                    KPlayer.Instance().vipLv = newVip;
                }
                if (rs.data["otherInfo"].ContainsKey("bonusFile"))
                {
                    _mBonusFileData = rs.data["otherInfo"]["bonusFile"];
                }
                if (rs.data["otherInfo"].ContainsKey("monthCardExpireTime"))
                {
                    int mcet = rs.data["otherInfo"]["monthCardExpireTime"].AsInt();
                    KPlayer.Instance().monthCardExpireTime = mcet;
                }
            }

            if (_selectedPurchaseProductId != null)
            {
                // Raises the local count at once, for example from 2 to 3, then clears the
                // selection.
                int count =
                    _currentHasBuyCount.ContainsKey(_selectedPurchaseProductId) ? _currentHasBuyCount[_selectedPurchaseProductId] : 0;
                _currentHasBuyCount[_selectedPurchaseProductId] = count + 1;
                _selectedPurchaseProductId = null;
            }
            KIAPManager.ShareManager().Finish(receipt);
        } else if (rs.code == 23004) {
            KIAPManager.ShareManager().Finish(receipt);
        }

        // Both callbacks run whatever the result; the stored success target gets the response
        // code, so its handler must deal with failures too.
        if (obj != null && func != null)
        {
            obj.SendMessage(func, null, SendMessageOptions.DontRequireReceiver);
        }
        if (_currentPurchaseObj != null && _currentPurchaseCallback != null)
        {
            _currentPurchaseObj.SendMessage(_currentPurchaseCallback, rs.code, SendMessageOptions.DontRequireReceiver);
        }
    }

    void DoPurchaseFailedCallback(string error, GameObject obj = null, string func = null)
    {
        if (obj != null && func != null)
        {
            obj.SendMessage(func, null, SendMessageOptions.DontRequireReceiver);
        }
        if (_currentPurchaseFailObj != null && _currentPurchaseFailCallback != null)
        {
            _currentPurchaseFailObj.SendMessage(_currentPurchaseFailCallback, error, SendMessageOptions.DontRequireReceiver);
        }
    }

    void DoWaitFatherAccountCallback(GameObject obj = null, string func = null)
    {
        if (obj != null && func != null)
        {
            obj.SendMessage(func, null, SendMessageOptions.DontRequireReceiver);
        }
        if (_currentPurchaseObj != null && _currentPurchaseCallback != null)
        {
            // The stored success target gets the string "wait" here instead of a numeric code, so
            // its handler must accept both.
            _currentPurchaseObj.SendMessage(_currentPurchaseCallback, "wait", SendMessageOptions.DontRequireReceiver);
        }
    }

    JsonData DoGetProductList()
    {
        // Loads androidPurchase.json once and keeps it until CleanWithLogout clears the cache.
        if (_mProductListData != null)
        {
            return _mProductListData;
        }

        _mProductListData = KResManager.LoadJsonData("androidPurchase.json");
        KDebug.Log(_mProductListData.ToJson());
        return _mProductListData;
    }

    void OpenPagePurchaseCallback()
    {
        KMainUI.Instance().OpenPagePurchaseCallback();
    }

    bool DoCheckCanPurchaseAtNowAgeType(int thisPrice)
    {
        // Without age selection every purchase is allowed.
        if (!KConfig.selectAgeEnable) {
            return true;
        }

        int monthMoney = _monthlyPurchaseValue;
        // Both timestamps are shifted by the same server timezone offset, so they are compared on
        // the same calendar.
        System.DateTime lastPurchase = KUtil.UnixTimestampToDateTime(_lastPurchaseTime - KUtil.GetServerTimezoneOffset());
        System.DateTime nowTime = KUtil.UnixTimestampToDateTime(KUtil.NowServerTimestamp() - KUtil.GetServerTimezoneOffset());
        // A last purchase in an earlier month resets this month's spending to zero; for example
        // March against June of the same year, or any earlier year. A zero _lastPurchaseTime gives
        // 1970 and so resets it too.
        if (lastPurchase.Year < nowTime.Year || lastPurchase.Month < nowTime.Month)
        {
            monthMoney = 0;
        }

        // -1 means no limit, either because no limits were loaded or because this age type has no
        // entry.
        int limit = -1;
        int ageType = KAccount.Instance().ageType;
        if (_purchaseLimit != null && _purchaseLimit.IsObject && _purchaseLimit.ContainsKey(ageType.ToString()))
        {
            limit = _purchaseLimit[ageType.ToString()].AsInt();
        }

        // Example: 3000 spent plus a price of 2000 against a limit of 5000 gives 5000 and is
        // allowed; a price of 2001 is refused.
        if (monthMoney + thisPrice <= limit || limit == -1)
        {
            return true;
        }
        return false;
    }

    bool DoCheckCanSelectAgeType()
    {
        // No waiting period applies while the type has been chosen at most once.
        if (_chooseAgeTypeCount <= 1) {
            return true;
        }

        System.DateTime last = KUtil.UnixTimestampToDateTime(_lastChooseAgeTypeTime);
        System.DateTime now = KUtil.NowServerDateTime();
        // After that a new choice is allowed only on a calendar day after the last choice plus 300
        // days; a choice on 1 January of a non-leap year gives 28 October, so selection reopens on
        // 29 October.
        last = last.AddDays(300);

        if (last.Year < now.Year ||
            last.Year == now.Year && last.Month < now.Month ||
            last.Year == now.Year && last.Month == now.Month && last.Day < now.Day)
        {
            return true;
        }
        return false;
    }

    void DoSelectAgeType(int type, GameObject obj = null, string func = null)
    {
        StartCoroutine(SelectAgeTypeApi(type, obj, func));
    }

    IEnumerator SelectAgeTypeApi(int type, GameObject obj = null, string func = null)
    {
        Hashtable p = new Hashtable();
        p["ageType"] = type;

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.purchaseHandler.chooseAgeType", p);

        KResponse<JsonData> rs = api.LastResponse();

        // Only a 200 reply stores the returned age type, time and count and calls back; on failure
        // no callback is made.
        if (rs.code == 200)
        {
            if (rs.data.ContainsKey("ageType"))
            {
                KAccount.Instance().ageType = rs.data["ageType"].AsInt();
            }

            if (rs.data.ContainsKey("lastChooseAgeTypeTime"))
            {
                _lastChooseAgeTypeTime = rs.data["lastChooseAgeTypeTime"].AsInt();
            }

            if (rs.data.ContainsKey("chooseAgeTypeCount"))
            {
                _chooseAgeTypeCount = rs.data["chooseAgeTypeCount"].AsInt();
            }

            if (obj != null && func != null)
            {
                obj.SendMessage(func, null, SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    public void OpenReward()
    {
        // Passes this component and the method name DoOpenReward to the popup; DoOpenReward only
        // logs.
        KPopupMessage.Create("Free Crystal", "Free crystal will receive from mail", true, this, "DoOpenReward");
    }

    public void DoOpenReward()
    {
        KDebug.Log("Reward");
    }
}
