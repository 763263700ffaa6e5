/*
 * Builds a drop-down from pairs of label and callback. The first pair supplies the title and the
 * handler for this object's own button. The remaining pairs become item buttons stacked downward
 * inside container, which a click on this object shows or hides.
 */
using System.Collections.Generic;
using UnityEngine;

public class KUIDropList : MonoBehaviour
{
    public UILabel title;
    public GameObject container;
    public GameObject pfListItem;
    public GameObject pfListLastItem;
    public List<Transform> lists;
    public GameObject arrow;
    private int offset = 1;

    public void InitWithTitleAndCallback(List<KeyValuePair<string, EventDelegate>> list)
    {
        if (list.Count == 0)
        {
            return;
        }
        // The first pair's callback fires when this object itself is clicked; an empty list
        // returns earlier and leaves the control unset.
        gameObject.GetComponent<UIButton>().onClick.Add(list[0].Value);
        lists = new List<Transform>(list.Count);

        float coordY = 0;

        for (int i = 1; i < list.Count; ++i)
        {
            GameObject go;
            float height;
            // The last item uses pfListLastItem, except when there is only one item.
            if (i != (list.Count - 1) || list.Count == 2)
            {
                go = NGUITools.AddChild(container, pfListItem);
                height = go.GetComponent<UISprite>().height - offset;
                // Each item sits one sprite height minus offset below the previous one, so
                // neighbours overlap by one pixel. With a height of 40, items land at -39 and -78.
                coordY -= height;
            }
            else
            {
                go = NGUITools.AddChild(container, pfListLastItem);
                coordY -= go.GetComponent<UISprite>().height - offset;
            }
            go.transform.GetChild(0).GetComponent<UILabel>().text = list[i].Key;
            go.GetComponent<UIButton>().onClick.Add(list[i].Value);

            go.transform.localPosition = new Vector3(0, coordY, 0);
            lists.Add(go.transform);
        }
        title.text = list[0].Key;
    }

    void OnClick()
    {
        if (arrow != null)
        {
            // Each toggle switches the arrow's rotation between two values, chosen by the sign of
            // its current z component.
            arrow.transform.localRotation = new Quaternion(0, 0, arrow.transform.localRotation.z <= 0 ? 90f / 180f * Mathf.PI : 0, 0);
        }
        container.SetActive(!container.activeSelf);
    }

    public void CloseList()
    {
        if (arrow != null)
        {
            arrow.transform.localRotation = new Quaternion(0, 0, 180f, 0);
        }
        container.SetActive(false);
    }
}
