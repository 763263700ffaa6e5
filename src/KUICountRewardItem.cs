/*
 * Shows one reward as an icon and a "×count" label. The icon is looked up by item id, with its
 * atlas, or by name from the shared icon atlas. The name "guildGold" hides the icon and shows a
 * text label instead. UpdateCountAndLength then scales a visible icon so that its longer side is
 * MaxLength.
 */
using UnityEngine;

public class KUICountRewardItem : MonoBehaviour
{

	public UISprite sp;
    public UILabel countLabel;
    public UILabel nameLabel;

    private const float MaxLength = 32f;

	public void InitItem(int id, string count)
	{
        UIAtlas atlas;
		this.sp.spriteName = KItem.ItemSpriteName(id, out atlas);
        this.sp.atlas = atlas;

		this.UpdateCountAndLength(count);
	}

    public void InitItem(string name, string count)
    {
        if (name != "guildGold") {
            this.sp.atlas = KPrefabSet.Instance().pfIconAtlas;
            this.sp.spriteName = KItem.ItemSpriteName(name);
        }else{
            this.sp.gameObject.SetActive(false);
            this.nameLabel.gameObject.SetActive(true);
            this.nameLabel.text = KConfig.Txt("ui_guild_22");
        }

        this.UpdateCountAndLength(count);
    }

    private void UpdateCountAndLength(string count){
        this.countLabel.text = "×" + count;

        if (this.sp.gameObject.activeSelf && this.sp.GetAtlasSprite() != null) {
            // Keeps the aspect ratio: a 64×48 sprite gets scale 0.5 and becomes 32×24; smaller
            // sprites are scaled up.
            float scale = MaxLength / Mathf.Max(this.sp.GetAtlasSprite().width, this.sp.GetAtlasSprite().height);
            this.sp.width = (int)(this.sp.GetAtlasSprite().width * scale);
            this.sp.height = (int)(this.sp.GetAtlasSprite().height * scale);
        }
    }
}
