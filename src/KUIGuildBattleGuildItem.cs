/*
 * Holds inspector references for a two-guild match row: icon, name, member and team labels for
 * each side, plus round and button labels and a status value.
 */
using UnityEngine;

public class KUIGuildBattleGuildItem : MonoBehaviour {

    public UISprite guildIconSp1;

    public UILabel guildNameLabel1;

    public UILabel guildMemberLabel1;

    public UILabel guildTeamLabel1;


    public UISprite guildIconSp2;

    public UILabel guildNameLabel2;

    public UILabel guildMemberLabel2;

    public UILabel guildTeamLabel2;


    public UILabel roundLabel;

    public UILabel buttonLabel;

    public int status; // rival find / vs
    

    public void InitWithData () {
    }
}
