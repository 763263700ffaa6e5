/*
 * Plays a scripted conversation from a JSON array. Each entry gives a character id, side,
 * narration flag, reverse flag and text for each language. Play attaches a KDialogTxt to the text
 * label, clears the view and starts LoadImgs, which loads one portrait per distinct character id
 * and only then shows the first entry. Each PlayNext call, once the current text is done, shows
 * the next entry through Speak. After the last entry, Skip sends the callback message, calls the
 * delegate, destroys the dialog and checks for a tutorial.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KUIDialog : MonoBehaviour
{
	public UILabel lbName;
	public UILabel lbText;

    private KDialogTxt dialogTxt;
	public UITexture leftChara; 
	public UITexture rightChara;
	public UIButton btn;
    public GameObject skipLabel;
	public JsonData data;
	private int index;

	/// <summary>
	/// Keyed by character id; an id with no loadable texture is left out, and Speak then hides that
	/// side's portrait.
	/// </summary>
	private Dictionary<int, Texture> imgs;
	
	// callback
	public MonoBehaviour script;
	public string callback;
    public System.Action callbackFunc;

    /// <summary>
    /// Set in Skip right after Destroy is requested; Unity removes the object only at the end of
    /// the frame, so other code can check this flag meanwhile.
    /// </summary>
    public bool inDestory = false;

	/// <summary>
	/// Japanese uses the "textjp" field; every other language uses "textcn".
	/// </summary>
	public string TxtKey()
	{
		switch (KConfig.language) {
		case Language.jp:
			return "textjp";
		default:			//language of others.
			return "textcn";
		}
	}
	
	public void Play()
	{
        dialogTxt = lbText.gameObject.AddComponent<KDialogTxt> ();
        dialogTxt.label = lbText;

		// Makes data act as a list, so the Count and index access used by LoadImgs and PlayNext
		// work.
		data.SetJsonType(JsonType.Array);
		index = 0;
		ClearLeft ();
		ClearRight ();
		lbName.text = string.Empty;
		lbText.text = string.Empty;

		StartCoroutine(LoadImgs());
	}
	
	public void ClearLeft() 
	{
        leftChara.gameObject.SetActive(false);
	}
	
	public void ClearRight()
	{
        rightChara.gameObject.SetActive(false);
	}

	public void ClearText()
	{
		lbName.gameObject.SetActive(false);
		lbText.gameObject.SetActive(false);
	}

	/// <summary>
	/// With clear set, the speaker's side is shown and the opposite portrait is hidden.
	/// </summary>
	public void Speak(int charaTempId, string name, string text, bool right, bool clear, bool reverse)
    {
        if (clear) {
            if (right) {
                ClearLeft();
            } else {
                ClearRight();
            }
        }

        var chara = right ? rightChara : leftChara;

        if (this.imgs.ContainsKey(charaTempId)) {
            var img = this.imgs[charaTempId];
            chara.mainTexture = img;
            chara.width = img.width;
            chara.height = img.height;

            float mutiply = 1.0f;

            if (right) {
                // Places the portrait in the top corner of a centered 1136×640 layout. Example: a
                // 400×600 image goes to (368, 20) on the right or (-368, 20) on the left.
                chara.transform.localPosition = new Vector3(568 - img.width / 2f, 320 - img.height / 2f );
            } else {
                chara.transform.localPosition = new Vector3(-568 + img.width / 2f, 320 - img.height / 2f);
            }

            if (right) {
                // The right-side portrait is mirrored with a negative x scale.
                chara.transform.localScale = new Vector3(-1 * mutiply, 1 * mutiply, 1 * mutiply);
            } else {
                chara.transform.localScale = new Vector3(1 * mutiply, 1 * mutiply, 1 * mutiply);
            }

            chara.gameObject.SetActive(true);

        } else {
            chara.gameObject.SetActive(false);
        }

        lbName.text = name;

        this.dialogTxt.SetTxt(text);
    }

    public void ShowText() {
        lbName.gameObject.SetActive(true);
        lbText.gameObject.SetActive(true);
    }

    public void PlayNext ()
	{
        // Clicks are ignored until the current text reports it is done.
        if (!this.dialogTxt.IsDone) {
            return;
        }

        if (data != null && index < data.Count) {
			int cid = KPersist.AsInt(data[index]["cid"]);
			
			string name = string.Empty;
			// Narration lines and ids with no hero template get an empty name.
			if (!KPersist.AsBool(data[index]["narration"]) && KHeroTemplate.GetHeroTemplate(cid) != null) {
				name = KHeroTemplate.GetHeroTemplate(cid).name;
			}
			
			string txt = data[index][this.TxtKey()].ToString();
			// An empty text is replaced with a placeholder that contains the entry index.
			if(string.IsNullOrEmpty(txt))
			{
				txt = "Empty String " + index;
			}
            this.Speak(cid,
				name,
				KUtil.ReplaceUserName(txt),
				KPersist.AsBool(data[index]["side"]),
				true,
                KPersist.AsBool(data[index]["reverse"]));
			
			// Moves to the next entry only after this one is shown.
			index++;
        } else {
            // Past the last entry, the dialog ends.
            Skip();
		}
	}
	
	private IEnumerator LoadImgs()
	{
		KIndicator.StartIndicator(0.15f);
		imgs = new Dictionary<int, Texture>();
		Texture img = null;
		// Entries with the same character id load their portrait only once.
		for (int i = 0; i < data.Count; i++) {
			int cid = KPersist.AsInt(data[i]["cid"]);
			if (!imgs.ContainsKey (cid)) {
				// Tries the asset loader first, then an async asset bundle, then Resources if the
				// bundle request is null.
				img = KAssetLoader.LoadAsset(cid, KAssetType.UITalk) as Texture;
				if (img==null) {
					string path = KAssetLoader.getPath (cid, KAssetType.UITalk);
					UnityEngine.AssetBundleCreateRequest acr = KResManager.LoadAssetBundleAsync(path);
					yield return acr;
					if (acr != null){
						img = acr.assetBundle.Load(KAssetLoader.GetName(cid, KAssetType.UITalk), typeof(Texture)) as Texture;
						// Unload(false) frees the bundle but keeps the texture already loaded from
						// it.
						acr.assetBundle.Unload(false);
						
					}
					else{
						img = Resources.Load(KAssetLoader.GetPathInResources(cid, KAssetType.UITalk), typeof(Texture)) as Texture;
					}
				}
				if (img != null) {
					imgs.Add (cid, img);
				}
			}
		}
		
		// The first entry appears only after all portraits have loaded.
		PlayNext ();
		KIndicator.EndIndicator();
	}

	public void Skip()
    {

		if (script != null)
		{
			// The callback name is sent to the whole GameObject of the given script.
			script.gameObject.SendMessage (callback, SendMessageOptions.DontRequireReceiver);		
		}

        if (callbackFunc != null) {
            callbackFunc();
        }

		Destroy (gameObject);
        this.inDestory = true;
        KTutorialController.CheckAndShowTutorial();
	}

    public void ShowSkip(bool show) {
        this.skipLabel.SetActive(show);
    }
}
