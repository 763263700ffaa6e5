/*
 * Decides whether a game feature is open, based either on the player's level or on a cleared
 * quest. CheckUnlock maps each UnlockStatus to a required level or a quest id and checks KPlayer
 * or KQuestMap.quests. It can show a floating message when the feature is locked, and it sets the
 * shared canShowHint as a side effect. CheckShowHintAndSave calls CheckUnlock and then uses one
 * bit of KLocalConfig.unlockHint per status, so the hint is reported at most once. The text
 * helpers map statuses and quest ids to localized strings through KConfig.Txt.
 */
using UnityEngine;

public class KUnlock
{
    /// <summary>
    /// The numeric value of each member is used as a bit position in CheckShowHintAndSave, so
    /// reordering members changes the meaning of saved bits. UnlockPVP3 comes after UnlockMax and
    /// has the value 12.
    /// </summary>
    public enum UnlockStatus
    {
        // 奖励/任务日志
        UnlockReward,
        // 建设
        UnlockBuild,
        // 出售
        UnlockSell,
        // 好友、评论
        UnlockFriend,
        // 对战
        UnlockPVP,
        // 聊天
        UnlockChat,
        // 购物商店
        UnlockStore,
        // 英雄故事
        UnlockSaga,
        // 新手教程
        UnlockGuid,
        // 迷宫
        UnlockMaze,
        // 活动
        UnlockActivity,
        // end
        UnlockMax,

        UnlockPVP3,
    }

    /// <summary>
    /// Overwritten by every CheckUnlock call that takes a level or quest branch.
    /// CheckShowHintAndSave reads it right after calling CheckUnlock.
    /// </summary>
    public static bool canShowHint = false;

    /// <summary>
    /// These quest ids also appear as literals in CheckUnlock, so a change must be made in both
    /// places.
    /// </summary>
    public const int UnlockRewardQuestId = 4;
    public const int UnlockPVPQuestId = 20;
    public const int UnlockStoreQuestId = 7;
    public const int UnlockActivityQuestId = 13;

    /// <summary>
    /// How many levels past the required level a level unlock still counts for the hint.
    /// </summary>
    const int LevelStep = 1;

    /// <summary>
    /// Statuses without a case, such as UnlockMax, return an empty string.
    /// </summary>
    public static string StringForUnlockName(UnlockStatus s)
    {
        switch (s) {
        case UnlockStatus.UnlockBuild:
            return KConfig.Txt("ui_unlock_1");
        case UnlockStatus.UnlockChat:
            return KConfig.Txt("ui_unlock_2");
        case UnlockStatus.UnlockFriend:
            return KConfig.Txt("ui_unlock_3");
        case UnlockStatus.UnlockPVP:
            return KConfig.Txt("ui_unlock_4");
        case UnlockStatus.UnlockReward:
            return KConfig.Txt("ui_unlock_5");
        case UnlockStatus.UnlockSaga:
            return KConfig.Txt("ui_unlock_6");
        case UnlockStatus.UnlockSell:
            return KConfig.Txt("ui_unlock_7");
        case UnlockStatus.UnlockStore:
            return KConfig.Txt("ui_unlock_8");
        case UnlockStatus.UnlockGuid:
            return KConfig.Txt("ui_unlock_9");
        case UnlockStatus.UnlockMaze:
            return KConfig.Txt("ui_discovery_1");
        case UnlockStatus.UnlockActivity:
            return KConfig.Txt("ui_quest_3");
        case UnlockStatus.UnlockPVP3:
            return KConfig.Txt("ui_unlock_17");
        }
        return string.Empty;
    }

    public static bool CheckUnlock(UnlockStatus s, bool floatMsg = false)
    {
        // ret stays true for level gates. Quest gates set ret to false and needQuest to true. A
        // status with no case keeps level 0 and so is always unlocked.
        bool ret = true;
        bool needQuest = false;
        bool finished = false;
        int neededLevel = 0;
        int questId = 0;
        switch (s) {
        case UnlockStatus.UnlockReward:
            ret = false;
            needQuest = true;
            questId = 4;
            break;
        case UnlockStatus.UnlockBuild:
            neededLevel = 5;
            break;
        case UnlockStatus.UnlockSell:
            neededLevel = 15;
            break;
        case UnlockStatus.UnlockFriend:
            neededLevel = 12;
            break;
        case UnlockStatus.UnlockPVP:
            ret = false;
            needQuest = true;
            questId = 20;
            break;
        case UnlockStatus.UnlockChat:
            // With chat switched off the required level becomes 81.
            neededLevel = KConfig.enableChat ? 12 : 81;
            break;
        case UnlockStatus.UnlockStore:
            ret = false;
            needQuest = true;
            questId = 7;
            break;
        case UnlockStatus.UnlockSaga:
            neededLevel = 12;
            break;
        case UnlockStatus.UnlockGuid:
            neededLevel = 20;
            break;
        case UnlockStatus.UnlockMaze:
            neededLevel = 20;
            break;
        case UnlockStatus.UnlockActivity:
            ret = false;
            needQuest = true;
            questId = 13;
            break;
        case UnlockStatus.UnlockPVP3:
            neededLevel = 30;
            break;
        }
        string message = string.Empty;
        if (ret && needQuest) {
            finished = KPlayer.Instance().level >= neededLevel && KQuestMap.quests.ContainsKey(questId) && KQuestMap.quests[questId].IsCleared();
            message = string.Format(KConfig.Txt("ui_unlock_10"),neededLevel.ToString(),KQuestMap.quests[questId].Name());
            canShowHint = finished && KPlayer.Instance().level - neededLevel <= LevelStep && !(KQuestMap.quests.ContainsKey(questId + 1) && KQuestMap.quests[questId + 1].IsCleared());
        } else if (ret) {
            // The hint shows only within LevelStep of the required level. For example, with 12
            // required, level 13 gives true and level 14 gives false.
            finished = KPlayer.Instance().level >= neededLevel;
            message = string.Format(KConfig.Txt("ui_unlock_11"),neededLevel.ToString());
            canShowHint = finished && KPlayer.Instance().level - neededLevel <= LevelStep;
        } else if (needQuest) {
            // The hint stays possible until the quest three ids later is cleared. For UnlockStore,
            // with quest 7, that is until quest 10 is cleared.
            finished = KQuestMap.quests != null && KQuestMap.quests.ContainsKey(questId) && KQuestMap.quests[questId].IsCleared();
            message = string.Format(KConfig.Txt("ui_unlock_12"),KQuestMap.quests[questId].Name());
            canShowHint = finished && !(KQuestMap.quests.ContainsKey(questId + 3) && KQuestMap.quests[questId + 3].IsCleared());
        }
        // The message is shown only when the feature is locked and the caller asked for it.
        if (!finished && floatMsg) {
            KMainUI.CreateFloatMsg(message);
        }
        return finished;
    }

    public static bool CheckShowHintAndSave(UnlockStatus s)
    {
        if (!CheckUnlock(s,false)) {
            return false;
        }
        KLocalConfig config = KLocalConfig.Instance();
        // The mask is one bit per status. For example, UnlockMaze has the value 9, giving 1 << 9 =
        // 512.
        var mask = 1 << (int)s;
        // The bit is set and saved the first time the feature is unlocked, even when canShowHint
        // is false. That first chance is then used up.
        var show = (mask & (config.unlockHint)) == 0;
        if (show) {
            config.unlockHint |= mask;
            config.Save();
        }
        bool ret = canShowHint && show;
        return ret;
    }

    /// <summary>
    /// Quest ids without a case return null, whereas StringForUnlockName returns an empty string.
    /// </summary>
    public static string GetUnlockTxtWithQuestId(int id)
    {
        switch (id) {
        case UnlockRewardQuestId:
            return KConfig.Txt("ui_unlock_13");
        case UnlockPVPQuestId:
            return KConfig.Txt("ui_unlock_14");
        case UnlockStoreQuestId:
            return KConfig.Txt("ui_unlock_15");
        case UnlockActivityQuestId:
            return KConfig.Txt("ui_unlock_16");
        }
        return null;
    }
}
