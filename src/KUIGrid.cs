/*
 * Makes one cell of a character formation grid: each frame it reads the id at [gridRow, gridCol]
 * in KMainUIController's formation array and shows "+", "grid" or the id. Clicking an empty cell
 * places the controller's chosen character there, loading its model from an asset bundle, and
 * clicking an occupied cell removes the character and destroys that model.
 */
using System.Collections;
using UnityEngine;

public class KUIGrid : MonoBehaviour
{
    private KMainUIController MainUIController; //Main UI Controller
    public int gridRow;
    public int gridCol;
    private GameObject CharacterModel;
    /// <summary>
    /// Model position for cell (0,0); LoadAssetBundle offsets other cells from it.
    /// </summary>
    private Vector3 originalPosition = new Vector3(-5.5f, 2, 0f); //初始位置
    public int characterID;
    private bool hasChosen;

    //初始化
    void Start()
    {
        // Found by tag, so a scene object tagged MainUIController must exist before this runs.
        MainUIController = GameObject.FindWithTag("MainUIController").GetComponent<KMainUIController>();
    }

    void Update()
    {
        characterID = MainUIController.characterFormation[gridRow, gridCol];
        if (characterID == 0)
        {
            if (MainUIController.characterChosen)
            {
                transform.FindChild("Label").GetComponent<UILabel>().text = "+";
            }
            else
            {
                transform.FindChild("Label").GetComponent<UILabel>().text = "grid";
            }
        }
        else
        {
            transform.FindChild("Label").GetComponent<UILabel>().text = characterID.ToString();
        }

    }

    void OnClick()
    {
        if (characterID == 0)
        {
            // A model loads only when a character is selected and CheckExist is false; the cell is
            // claimed in the same click while the load finishes later.
            if (MainUIController.characterId != 0 && MainUIController.CheckExist() == false)
            {
                StartCoroutine(LoadAssetBundle("AssetBundle1.unity3d", "AssetBundle1"));
            }
            MainUIController.chooseFormationPosition(gridRow, gridCol);
        }
        else
        {
            MainUIController.removeFormationPostion(gridRow, gridCol);
            if (CharacterModel != null)
            {
                DestroyImmediate(CharacterModel.gameObject);
            }
        }
    }

    //load AssetBundle from specific directory, and instantiate the object
    IEnumerator LoadAssetBundle(string nameAssetBundle, string nameModel)
    {
        string path = "file://" + Application.persistentDataPath + "/" + nameAssetBundle;
        print("Path  " + path);
        WWW www = new WWW(path);

        yield return www;

        AssetBundleRequest request = www.assetBundle.LoadAsync(nameModel, typeof(GameObject));
        yield return request;

        GameObject test = request.asset as GameObject;
        CharacterModel = Instantiate(test) as GameObject;
        // Each column moves 2 right, each row 2 down and 1 nearer; row 1, column 2 gives (-1.5, 0,
        // -1).
        CharacterModel.transform.position = new Vector3(originalPosition.x + 2 * gridCol, originalPosition.y - 2 * gridRow, originalPosition.z - 1 * gridRow);
        //unload & cleanup bundle data
        www.assetBundle.Unload(false);
        www.Dispose();
    }
}
