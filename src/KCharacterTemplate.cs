/*
 * Reads a character template from one JSON record. id, atkRange and atkBegin are required keys,
 * while atkSeq, ab and modelId are optional.
 */
using System;
using System.Collections;
using LitJson;
using UnityEngine;

public class KCharacterTemplate
{
	public int id;
	public int modelId;
	public bool loadAllFromAB=false;

	public byte atkRange;
	public float atkBegin;
	public int[] atkSeq;

	public KCharacterTemplate ()
	{
	}

	public KCharacterTemplate (JsonData json)
	{
		InitProperty (json);
	}

	public virtual void InitProperty (JsonData json)
	{
		IDictionary dict = json;
		id = KPersist.AsInt (json ["id"]);
		atkRange = (byte)KPersist.AsInt (json ["atkRange"]);
		atkBegin = KPersist.AsFloat (json ["atkBegin"]);
		if (dict.Contains ("atkSeq")) {
			// A value such as "3-1-2" becomes {3, 1, 2}, and any non-numeric piece makes int.Parse
			// throw.
			var strs = json ["atkSeq"].ToString ().Split (new char[] { '-' });
			atkSeq = new int[strs.Length];
			for (int i = 0; i < strs.Length; i++) {
				atkSeq [i] = int.Parse (strs [i]);
			}
		}

		if (dict.Contains ("ab")) {
			loadAllFromAB = KPersist.AsBool (json ["ab"]);
		}
		if (dict.Contains ("modelId")) {
			modelId = KPersist.AsInt (json ["modelId"]);
		}else {
			// Without a modelId key the template uses its own id as the model.
			modelId = id;
		}

	}
}
