/*
 * Asks a web endpoint to start password recovery for an account name, with a busy indicator during
 * the request and a message for the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class KPopFogetPassword : KUIPopup
{
    public UIInput nameInput;


    public override void Init()
    {
        base.Init();
        nameInput.defaultText = KConfig.Txt("ui_login_15");
    }

    public void ConfirmClicked()
    {
        // An empty name shows a message and sends no request.
        if (nameInput.value.Length == 0)
        {
            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_login_24"));
            return;
        }

        StartCoroutine(RequstPwdUrl());
    }

    IEnumerator RequstPwdUrl()
    {
        KIndicator.StartIndicator();
        // The name is appended after "name/" to the configured URL as a GET request.
        WWW request = new WWW(KConfig.forgetPwdURL + "name/" + nameInput.value);

        yield return request;

        KIndicator.EndIndicator();

        if (request.error != null)
        {
            KDebug.Log("error request forget password url");
        }
        else
        {
            string result = request.text;
            // Success is recognised by finding status":1 in the body text, not by parsing JSON. A
            // match at the very start of the text does not count, since IndexOf must be above 0.
            // Network errors are only logged.
            if(result.IndexOf("status\":1") > 0)
            {
                this.Close();
                KPopupMessage.Create(string.Empty, KConfig.Txt("ui_login_25"));
            }
            else
            {
                KPopupMessage.Create(string.Empty, KConfig.Txt("ui_login_27"));
            }
        }
    }

}
