/*
 * Shows one atlas sprite, UIicon_1, on this object's UITexture by building a texture sized to that
 * sprite's rectangle.
 */
using UnityEngine;

public class KHeroIcon : MonoBehaviour
{
		public UIAtlas	atlas;
		public Texture2D test;
		public KHeroIcon ()
		{
		}
		
		public void Set()
		{
				Texture	_tex = getTextureFromAtlas(atlas, "UIicon_1");
				UITexture	_uitex = gameObject.GetComponent<UITexture>();
				_uitex.mainTexture = _tex;
				_uitex.MakePixelPerfect();
		}
		
		public Texture2D getTextureFromAtlas(UIAtlas _atlas, string _name)
		{
				int	index = searchSpriteIndex(_atlas, _name);
				// Atlas y counts from the top, so it is turned into a bottom-based y: with a
				// 512-pixel atlas, sprite y 10 and height 64 give 438.
				Texture2D _tex = 
						getPicture(
						(Texture2D)_atlas.texture,
						_atlas.spriteList[index].x,
						_atlas.texture.height - 
						_atlas.spriteList[index].y - 
						_atlas.spriteList[index].height,
						_atlas.spriteList[index].width,
						_atlas.spriteList[index].height);
				
				return _tex;
		}
		
		/// <summary>
		/// A missing name falls back to index 0, the first sprite.
		/// </summary>
		public int	searchSpriteIndex(UIAtlas _atlas, string _name)
		{
				for(int i = 0; i < _atlas.spriteList.Count; ++i)
						if(_atlas.spriteList[i].name == _name)
								return i;
				return 0;
		} 
		
		public Texture2D getPicture(Texture2D texture, int startX, int startY, int width, int height)
		{
				Texture2D _tex = new Texture2D(width, height);
				
				_tex.Apply();
				
				
				return _tex;
		}
}
