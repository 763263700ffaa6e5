/*
 * Tracks a daily use count that refills to its maximum on the first check of a new server day. The
 * maximum is either fixed or, with the benefit constructor, read from KVipBenefits on every
 * access.
 */
using System;

public class KQuota
{
    protected DateTime dt;
    protected int _quota;
    protected int maxQuota = -1;
    protected KVipBenefits.Benefit benefit = KVipBenefits.Benefit.BenefitMax;

    #region constructor
    public KQuota(int max) {
        maxQuota  = max;
        _quota = max;
    }

    public KQuota(KVipBenefits.Benefit benefit) {
        this.benefit = benefit;
    }
    #endregion

    public void SetQuota(int currentTimes, int serverTimestamp) {
        _quota = currentTimes;
        dt = new DateTime(1970, 1, 1).AddSeconds(KUtil.ModifyTimeWithServerTimezoneOffset(serverTimestamp));
    }

    //call this function instead of using a MaxQuota variable directly
    public int MaxQuota {
        get {
            if (benefit != KVipBenefits.Benefit.BenefitMax) {
                return KVipBenefits.Instance().GetAllBenefit(benefit);
            }
            return maxQuota;
        }
    }

    #region methods
    public int Quota() {
        DateTime now = KUtil.NowServerDateTime();
        // dt starts as DateTime's default, so any date change triggers a refill; for example,
        // SetQuota(2, a timestamp from yesterday) makes Quota() return MaxQuota today.
        if (now.Date != dt.Date) { //new day
            _quota = MaxQuota;
            dt = now;
        }

        return _quota;
    }
    #endregion //methods
}
