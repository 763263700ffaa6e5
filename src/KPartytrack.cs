/*
 * Forwards tracking calls to the Partytrack SDK only when the configured language is Japanese;
 * otherwise each method does nothing.
 */
using UnityEngine;

public class KPartytrack
{

    /// <summary>
    /// Set once, when the class is initialized, so a later change to KConfig.language does not turn
    /// tracking on or off.
    /// </summary>
    static bool enableParty = KConfig.language == Language.jp;

    public static void start(int app_id, string app_key) 
    {
        if (enableParty)
        {
            Partytrack.start(app_id, app_key);
        }
    }

    public static void openDebugInfo()
    {
        if (enableParty)
        {
            Partytrack.openDebugInfo();
        }
    }
    public static void setConfigure(string name, string svalue)
    {
        if (enableParty)
        {
            Partytrack.setConfigure(name, svalue);
        }
    }
    public static void setCustomEventParameter(string name, string svalue)
    {
        if (enableParty)
        {
            Partytrack.setCustomEventParameter(name, svalue);
        }
    }
    
    /// <summary>
    /// Events can be sent by numeric id or, with the overload below, by name.
    /// </summary>
    public static void sendEvent(int event_id) 
    {
        if (enableParty)
        {
            Partytrack.sendEvent(event_id);
        }
    }

    public static void sendEvent(string event_name) 
    {
        if (enableParty)
        {
            Partytrack.sendEvent(event_name);
        }
    }
    /// <summary>
    /// A payment report carries the item name, quantity, currency code and price.
    /// </summary>
    public static void sendPayment(string item_name, int item_num, string item_price_currency, double item_price) 
    {
        if (enableParty)
        {
            Partytrack.sendPayment(item_name, item_num, item_price_currency, item_price);
        }
    }

    public static void disableAdvertisementOptimize() 
    {
        if (enableParty)
        {
            Partytrack.disableAdvertisementOptimize();
        }
    }
}
