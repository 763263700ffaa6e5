/*
 * Lets the player choose an avatar from the heroes they own and saves the choice on the server.
 * Open rebuilds the icon grid, Select records the choice and moves the mark onto that icon, and
 * ConfirmChange either closes the popup or runs ChangeAvatar. When the server accepts,
 * ChangeAvatar updates the player and fires the OnChangeEd callback.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KPopChangeAvatar : KUIPopup {

    public UIGrid grid;
    public UISprite mark;

    private UIScrollView scroll;
    private int selected;
    private Dictionary<int, Transform> avatars;
    private EventDelegate onChangeEd;
    
    public EventDelegate OnChangeEd {
        set{onChangeEd = value;}
    }

    public override void Open()
    {
        base.Open();
        // Without a grid, only base.Open runs and no icons are built.
        if (!grid)
            return;

        scroll = grid.transform.parent.GetComponent<UIScrollView>();          
        // The scroll panel's depth is set 5 above this popup, so the list draws over it.
        grid.transform.parent.GetComponent<UIPanel>().depth = Depth + 5;
        
        // Old icons are removed, so reopening shows only the current heroes.
        EmptyGrid(grid);
        avatars = new Dictionary<int, Transform>();
        
        foreach (KeyValuePair<int, KCharacter> kvp in KPlayer.GetInstance().heroes)
        {
            KUIPlayerIcon playerIcon = NGUITools.AddChild(grid.gameObject, KPrefabSet.Instance().pfPlayerIcon).GetComponent<KUIPlayerIcon>();
            playerIcon.SetIcon(kvp.Value.id);
            if (KPlayer.GetInstance().avatar == kvp.Value.id)
            {
                selected = kvp.Value.id;
                // The current avatar's icon is named "0", and every other icon is named by its
                // hero id.
                playerIcon.name = "0";

                if (mark){
                    mark.transform.parent = playerIcon.transform;
                    mark.transform.localPosition = Vector3.zero;
                }
            }
            else
            {
                playerIcon.name = kvp.Value.id.ToString();
            }
            NGUITools.AddMissingComponent<BoxCollider>(playerIcon.gameObject);
            UISprite s = playerIcon.gameObject.GetComponent<UISprite>();
            s.autoResizeBoxCollider = true;
            s.ResizeCollider();
            NGUITools.AddMissingComponent<UIDragScrollView>(playerIcon.gameObject).scrollView = scroll;
            UIButton btn = NGUITools.AddMissingComponent<UIButton>(playerIcon.gameObject);
            EventDelegate ed = new EventDelegate(this, "Select");
            // Each icon's click calls Select with that hero's id as the parameter.
            ed.parameters[0] = new EventDelegate.Parameter(kvp.Value.id);
            btn.onClick.Add(ed);
            
            // Select uses this map from hero id to icon to move the mark; Close clears it.
            avatars.Add(kvp.Value.id,playerIcon.transform);
        }
        grid.Reposition();
    }

    public void Select(int id)
    {
        selected = id;
        if(mark && avatars.ContainsKey(id)){
            mark.transform.parent = avatars[id];
            mark.transform.localPosition = Vector3.zero;
        }
    }
    
    public void ConfirmChange()
    {
        if(selected != KPlayer.GetInstance().avatar)
            StartCoroutine(ChangeAvatar());
        else
            Close();
    }

    /// <summary>
    /// If the server returns anything other than 200, the popup stays open and nothing changes.
    /// OnChangeEd must be set before a change is confirmed, because success calls Execute on it.
    /// </summary>
    public IEnumerator ChangeAvatar()
    {
        Hashtable postData = new Hashtable();
        postData["avatar"] = selected;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.playerHandler.changeAvatar", postData);
        KResponse<LitJson.JsonData> rs = api.LastResponse();		

        if (rs.code != 200)
        	yield break;
        
        KPlayer.GetInstance().avatar = selected;
        onChangeEd.Execute();

        Close();
    }
    
    public override void Close()
    {
        base.Close();
        avatars = null;
    }
}
