/*
 * Shows a hero's intro for the template id, which must be set and present in heroTemplates before
 * Init runs. It hides the header bar, spawns the face prefab under faceRoot, fills the labels from
 * the template and repositions the skill grid.
 */
using UnityEngine;

public class KPopHeroIntro : KUIPage {
	public int id;
	public GameObject pfHeroFace;
	public UILabel lbName;
	public UILabel lbIntro;
	public UIGrid gridSkills;
	public GameObject pfSkill;
	public GameObject faceRoot;

	public KPopHeroIntro () {}

	public override void Init() {
		base.Init ();
		showHeaderBar = false;
		KHeroTemplate t = KConfig.heroTemplates [id];
		KUIHeroFace f = NGUITools.AddChild (faceRoot, pfHeroFace).GetComponent<KUIHeroFace> ();
		f.Init (t);

		lbName.text = t.name;
		lbIntro.text = t.name;

		gridSkills.Reposition ();
	}

}
