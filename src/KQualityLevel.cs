/*
 * Sets Unity's quality level from the label chosen in a UIPopupList on the same object, using a
 * handler that Start registers on the list's change event.
 */
using UnityEngine;

public class KQualityLevel: MonoBehaviour
{
	private UIPopupList popupList;
	// Use this for initialization
	void Start()
	{
		popupList = GetComponent<UIPopupList>();
		EventDelegate.Add(popupList.onChange, setQualityLevel);
	}
	// Update is called once per frame
	void Update()
	{
	}

	void setQualityLevel()
    {
        // Labels are matched exactly; any other text leaves the current quality level unchanged.
        if(UIPopupList.current.value == "Fastest")
        {
            QualitySettings.currentLevel = QualityLevel.Fastest;
        } else if (UIPopupList.current.value == "Fast") {
            QualitySettings.currentLevel = QualityLevel.Fast;
        } else if (UIPopupList.current.value == "Simple") {
            QualitySettings.currentLevel = QualityLevel.Simple;
        } else if (UIPopupList.current.value == "Good") {
            QualitySettings.currentLevel = QualityLevel.Good;
        } else if (UIPopupList.current.value == "Beautiful") {
            QualitySettings.currentLevel = QualityLevel.Beautiful;
        }
    }
}
