/*
 * Envelope for a server reply: a status code, version fields, server time, payload and reward tip,
 * with ToString showing only the code.
 */
using UnityEngine;

public class KResponse<T>
{
    public int code;
    public int appVersion;
    public bool forceUpgrade;
    public int resVersion;
    public T data;
    public int serverTime;
    public T rewardTip;
    public int timezoneOffset;

    public override string ToString()
    {
        return string.Format("Response({0})", code);
    }
}
