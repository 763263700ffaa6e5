/*
 * Fills one row of an equipment detail list, with the attribute name in the row's own UILabel and
 * the value in valueLabel. A flat amount is shown when nonzero, otherwise a rate in tenths of a
 * percent. The two-value form adds the second value in red or green NGUI color tags.
 */
using UnityEngine;

public class KEquipDetailItem : MonoBehaviour {
	public UILabel valueLabel;

	/// <summary>
	/// Rows for attributes without text are left untouched; a null value2 selects the single-value
	/// form.
	/// </summary>
	public void InitWithPair (int attribute,KAttributeModifier value1,KAttributeModifier value2) {
		string name = KUtil.GetAttributeKeyText (attribute);
		if (name == null)
			return;

		if (value2 == null) {
			InitWithAttr (name, value1);
		} else
			InitWithTwoAttrs (name, value1, value2);
	}

	public void InitWithAttr(string attr,KAttributeModifier value){
		gameObject.GetComponent<UILabel> ().text = attr;
		if (value.flat.Value == 0) {
			// The rate is stored in tenths, e.g. 125 shows as "+12.5%".
			valueLabel.text = "+"+(value.rate.Value / 10f).ToString()+"%";
		} else {
			valueLabel.text = "+"+value.flat.Value.ToString();
		}
	}

	public void InitWithEquipType(int type){
		gameObject.GetComponent<UILabel> ().text = KConfig.Txt ("25_eqtype");
		valueLabel.text = KConfig.Txt("eqtype_"+type.ToString());
	}

	public void InitWithTwoAttrs(string attr,KAttributeModifier value1,KAttributeModifier value2){
		gameObject.GetComponent<UILabel> ().text = attr + ":";
		string str1;
		string str2;
		string c = string.Empty;
		// value1's flat value alone picks the unit, and value2 is read in the same unit. For
		// example, flats 100 and 20 give "100[00ff00](+20)[-]", while -20 gives
		// "100[ff0000](-20)[-]", with the minus coming from ToString.
		if (value1.flat.Value == 0) {
			str1 = (value1.rate.Value / 10f).ToString () + "%";
			str2 = (value2.rate.Value / 10f).ToString() + "%";
			if (value2.rate.Value < 0) {
				c = "[ff0000]";
			} else {
				c = "[00ff00]";
				str2 = "+"+str2;
			}
		} else {
			str1 = value1.flat.Value.ToString ();
			str2 = value2.flat.Value.ToString ();
			if (value2.flat.Value < 0) {
				c = "[ff0000]";
			} else {
				c = "[00ff00]";
				str2 = "+"+str2;
			}
		}

		valueLabel.text = str1+c+"("+str2+")[-]";
	}

	public void InitWithEquipSkill(KEquipSkill skill, bool single){
		UILabel label = gameObject.GetComponent<UILabel> ();
		label.text = string.Format(KUtil.GetSpecialAttrText (skill.targetType), KUtil.GetAttributeKeyText (skill.attrId));
		// The doubled height and top pivot make room for two lines; the fixed positions assume
		// child index 1 exists.
		label.height = label.height * 2;
		label.pivot = UIWidget.Pivot.Top;
		valueLabel.transform.localPosition = new Vector3 (valueLabel.transform.localPosition.x, -8, 0);
		transform.GetChild (1).localPosition = new Vector3 (40, -41, 0);

		string str1 = "+" + (skill.mod.rate.Value / 10f).ToString () + "%";
		valueLabel.text = str1;
	}

	public void HideLine(){
		// Hides whichever transform is the row's last child.
		transform.GetChild (transform.childCount - 1).gameObject.SetActive (false);
	}
}
