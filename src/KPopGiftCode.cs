/*
 * Sends a gift code read from a label to the server for exchange and shows a message for the
 * outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class KPopGiftCode : KUIPopup
{
	public UILabel inputStr;
	
	public void ConfirmInput()
	{
		StartCoroutine(SendCode());
	}
	
	IEnumerator SendCode()
	{
        // Both ASCII spaces and ideographic full-width spaces are removed. A code that is empty
        // afterwards shows a message, and no request is sent.
        string giftCode = inputStr.text.Replace(" ", string.Empty);
        giftCode = giftCode.Replace("　", string.Empty);
        if (string.IsNullOrEmpty(giftCode))
        {
            KPopupMessage pop = KPopupMessage.Create(null, KConfig.Txt("ui_config_11"));
            pop.AddConfirmButton(null, null, true);
            pop.Open();
            yield break;
        }

		KConnectorApi api = new KConnectorApi();
		Hashtable p = new Hashtable();
		p["exchangeCode"] = giftCode;
		yield return api.Request("logic.playerHandler.exchangeCode", p);
		KResponse<JsonData> rs = api.LastResponse();
		// Only success closes the popup. Codes 30000, 30001 and 30002 each show their own message,
		// and any other code ends with nothing shown here.
		if (rs.code == 200)
		{
			Close();

            KPopupMessage pop = KPopupMessage.Create(null, KConfig.Txt("ui_config_9"));
            pop.AddConfirmButton(null, null, true);
            pop.Open();
		}
		else if (rs.code == 30000){
            KPopupMessage pop = KPopupMessage.Create(null, KConfig.Txt("ui_config_10"));
            pop.AddConfirmButton(null, null, true);
            pop.Open();
        }else if (rs.code == 30001){
            KPopupMessage pop = KPopupMessage.Create(null, KConfig.Txt("ui_config_12"));
            pop.AddConfirmButton(null, null, true);
            pop.Open();
        }else if (rs.code == 30002){
            KPopupMessage pop = KPopupMessage.Create(null, KConfig.Txt("ui_config_14"));
            pop.AddConfirmButton(null, null, true);
            pop.Open();
        }else{
            yield break;
        }

        
	}
}
