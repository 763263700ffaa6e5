/*
 * Shows count/max as text and fills the slider by their ratio, capped at 1.
 */
using UnityEngine;

public class KUIFragmentBar : MonoBehaviour
{
	public UISlider bar;
	public UILabel label;

	public void Init(int count, int max)
	{
		label.text = count.ToString() + "/" + max.ToString();
		bar.value = (float)count / (float)max > 1 ? 1.0f : (float)count / (float)max;
	}
}
