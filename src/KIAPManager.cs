/*
 * Bridges Unity and the Android activity for in-app purchases, push registration and opening an
 * external community app. ShareManager lazily builds a persistent GameObject that carries this
 * component, and caches the current Android activity. Start asks the native side to begin billing
 * and messaging setup, passing the GameObject's name so native code can address its callbacks to
 * the public methods here. A purchase goes out through Purchase and returns as PurchaseComplete or
 * PurchaseError, which forward to KPurchaseTools; Finish hands a receipt back for consumption.
 * SaveToken sends the native registration id to the server once per run.
 */
using UnityEngine;

/// <summary>
/// KIAPManager 负责和原生机交互：充值，GCM
/// </summary>
public class KIAPManager : MonoBehaviour
{
    /// <summary>
    /// Lazy singleton. The first call creates the carrier object, adds the component and fetches
    /// the activity. The activity must be cached before Start runs, because Start calls into it.
    /// </summary>
    public static KIAPManager ShareManager()
    {
        if (defaultManager == null)
        {
            if (defaultManagerGObj == null)
            {
                defaultManagerGObj = new GameObject(IAP_GOBJ_NAME);
                // Keeps the carrier alive across scene loads, so native callbacks addressed to its
                // name still find it.
                DontDestroyOnLoad(defaultManagerGObj);
            }
            defaultManager = defaultManagerGObj.AddComponent<KIAPManager>();

            if (k3AActivity == null)
            {
                AndroidJavaClass playerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                k3AActivity = playerClass.GetStatic<AndroidJavaObject>("currentActivity");
            }
        }

        return defaultManager;
    }

    private static KIAPManager defaultManager;          //缓存管理器
    private static GameObject defaultManagerGObj;
    /// <summary>
    /// Name of the carrier object. Start hands gameObject.name to native code, so callbacks use
    /// this name.
    /// </summary>
    private static string IAP_GOBJ_NAME = "IAP_GameObject";
    public static AndroidJavaObject k3AActivity;

    /// <summary>
    /// Cleared after the first token is forwarded. Because it is static, that holds for the rest of
    /// the process unless something sets it back to true.
    /// </summary>
    public static bool sendAndroidToken = true;

    #region MuitlUnity

    void Start()
    {
        // Sends this object's name so the native side knows where to deliver OnNativeTest,
        // PurchaseComplete, PurchaseError and SaveToken.
        k3AActivity.Call("StartIabAndGcm", gameObject.name);
    }

    public void OnNativeTest(string msg)
    {
        KDebug.Log("Test Msg Call back from native: " + msg);
    }

    #endregion

    #region IAP

    void Update()
    {
    }

    /// <summary>
    /// 1. code => Purchase(productId) => PurchaseComplete(receipt) => KPurchaseTools.GetReceiptCallback(receipt);
    /// </summary>
    public void Purchase(string productId)
    {
        KDebug.Log("Purchase: " + productId);
        // In test mode the native store is skipped. Completion fires at once with an empty
        // receipt, so KPurchaseTools still receives its callback.
        if (KConfig.enablePurchaseTest)
        {
            this.PurchaseComplete(string.Empty);
        }
        else
        {
            k3AActivity.Call("AndroidPurchase", productId);
        }
    }


    public void Finish(string receipt)
    {
        KDebug.Log("Finish: " + receipt);
        KDebug.Log("Finish: 1");
        // Returns the receipt to the native side to be consumed.
        k3AActivity.Call("AndroidConsume", receipt);
        KDebug.Log("Finish: 2");

    }

    public void PurchaseComplete(string receipt)
    {
        KDebug.Log("PurchaseComplete: " + receipt);
        KPurchaseTools.GetReceiptCallback(receipt);
    }

    public void PurchaseError(string error)
    {
        KDebug.Log("Purchase Error: " + error);
        KPurchaseTools.PurchaseFailedCallback(error);
    }

    #endregion

    public void OpenLobiCommunity()
    {
        OpenOfficialCommunity_android();
    }

    private void OpenOfficialCommunity_android()
    {
        using (AndroidJavaClass playerCls = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
        using (AndroidJavaObject activity = playerCls.GetStatic<AndroidJavaObject>("currentActivity"))
        using (AndroidJavaObject packageManager = activity.Call<AndroidJavaObject>("getPackageManager"))
        {
            AndroidJavaObject launchIntent = null;
            try
            {
                // Exceptions are swallowed, so a failed lookup takes the same branch as an app
                // that is not installed.
                launchIntent = packageManager.Call<AndroidJavaObject>("getLaunchIntentForPackage", "com.kayac.nakamap");
            }
            catch (System.Exception) { }

            // No launch intent means the app is not installed, so a web page opens in the browser
            // instead.
            if (launchIntent == null)
            {
                // install app
                Application.OpenURL("https://web.lobi.co/special/community-lp/eleven_bakemons?backScheme=adwayskaibuz3:");
            }
            else
            {
                // The launch intent only served as an installed check. It is released, and a VIEW
                // intent with a custom-scheme URI is started instead.
                launchIntent.Dispose();
                using (AndroidJavaObject indent = new AndroidJavaObject("android.content.Intent"))
                using (AndroidJavaClass uri = new AndroidJavaClass("android.net.Uri"))
                {
                    indent.Call<AndroidJavaObject>("setAction", "android.intent.action.VIEW");
                    indent.Call<AndroidJavaObject>("setData", uri.CallStatic<AndroidJavaObject>("parse", "lobi://game_community?gameId=eleven_bakemons&backScheme=adwayskaibuz3:"));
                    activity.Call("startActivity", indent);
                }
            }
        }
    }

    //2. Native将RegId返回，控制权交换给Unity
    public void SaveToken(string regIdStr)
    {
        //3. GCM RegId是否改变？决定是否需要再调用API
        if (sendAndroidToken && regIdStr != null)
        {
            // Cleared before the coroutine starts. Later calls in this run therefore do nothing,
            // whatever the outcome of the request.
            sendAndroidToken = false;
            StartCoroutine(KPageTitle.changeToken(regIdStr));
        }
    }
        
}
