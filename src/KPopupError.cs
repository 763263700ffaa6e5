/*
 * Puts the given message into the error label, then opens the popup.
 */
using UnityEngine;
using LitJson;

public class KPopupError : KUIPopup
{
    public UILabel errorMessage;
    public void showWithMessage(string errMes)
    {
    errorMessage.text = errMes;
    Open();
    }
}
