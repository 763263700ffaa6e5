/*
 * Localizes the UILabel on the same object at start: with nameAsKey, it looks up the text by the
 * object's name, then applies the first style whose language matches the current one.
 */
using UnityEngine;

/// <summary>
/// Per-language spacing and font size; a fontSize of 0 or less keeps the label's current size.
/// </summary>
[System.Serializable]
public class KLabelStyle
{
    public Language language;
    public int spacingX;
    public int fontSize;
}

public class KUILocalizeLabel : MonoBehaviour
{
    public KLabelStyle[] styles;
    public bool nameAsKey = true;

	// Use this for initialization
	void Start ()
    {
        UILabel uiLabel = base.gameObject.GetComponent<UILabel>();
        if(uiLabel != null)
        {
            if (nameAsKey)
                uiLabel.text = KConfig.Txt(base.gameObject.name);

            // Any language other than the enum default resets spacing to 0 before a matching style
            // may set it again.
            if (KConfig.language != default(Language))
            {
                uiLabel.spacingX  = 0;
            }

			if(styles != null)
			{
				// Only the first matching style applies, and its spacingX is always taken.
				foreach (KLabelStyle style in styles)
			    {
			        if (style.language == KConfig.language)
			        {
						uiLabel.spacingX = style.spacingX;
						if(style.fontSize > 0)
							uiLabel.fontSize = style.fontSize;
			            break;
			        }
			    }
			}

        }
    }
}
