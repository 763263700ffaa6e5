/*
 * Potion item whose effectValue comes from its config's exp or stamina value. Using it also
 * refreshes the player's level, exp and stamina, and a hero's exp, from the server reply.
 */
using System;
using System.Collections;
using LitJson;

public class KItemPotion : KItem
{
	public KItemPotion(int tid, string recordStr = null, int count = 0) : base(tid, recordStr, count)
	{
		itemType = KItem.ItemType.Potion;
		// exp takes priority when both keys exist, and with neither key effectValue stays 0.
		if (KPersist.ContainsKey (KConfig.itemData [tid.ToString()], "exp")) {
			effectValue = KPersist.AsInt (KConfig.itemData [tid.ToString()]["exp"]);
		} else if (KPersist.ContainsKey (KConfig.itemData [tid.ToString()], "stamina")) {
			effectValue = KPersist.AsInt (KConfig.itemData [tid.ToString()]["stamina"]);
		}

	}

	protected override void UseEffect(KResponse<JsonData> res, int heroId)
	{
		// The base call sets itemCount first, and each player field below changes only when its
		// key is in the reply.
		base.UseEffect (res, heroId);

		if (((IDictionary)res.data).Contains ("curLevel")) {
			KPlayer.Instance ().level = KPersist.AsInt (res.data ["curLevel"]);
		}
		if (((IDictionary)res.data).Contains ("curExp")) {
			KPlayer.Instance ().exp = KPersist.AsInt (res.data ["curExp"]);
		}
		if (((IDictionary)res.data).Contains ("stamina")) {
			// Reads staminaUpTime from the reply together with stamina.
			KPlayer.Instance ().SetStamina (KPersist.AsInt (res.data ["stamina"]), KPersist.AsInt (res.data ["staminaUpTime"]));
		}
		// The hero's level and exp are updated only when both keys are present, and heroId must
		// then be a key in heroes.
		if (KPersist.ContainsKey (res.data, "level")
			&& KPersist.ContainsKey (res.data, "exp")) {
			KCharacter characterData = KPlayer.Instance ().heroes [heroId];
			characterData.SetExp(KPersist.AsInt (res.data ["level"]),KPersist.AsInt (res.data ["exp"]));
		}
	}
}
