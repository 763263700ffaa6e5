/*
 * Builds KCharacter objects by id. initDummyCharacter only calls LoadConfig, which has an empty
 * body, so characters come back as the constructor leaves them.
 */
using UnityEngine;
using LitJson;

public class KFactoryDummy : MonoBehaviour
{
    public int skillId1 = 0;
    public TextAsset configFile;
    public JsonData skillData;
    public GameObject skillPrefab1;

    public void LoadConfig()
    {
    }

    public KCharacter makeCharacter(int id)
    {
        KCharacter character = new KCharacter(id);
        initDummyCharacter(character);
        return character;
    }

    public void initDummyCharacter(KCharacter c)
    {
        LoadConfig();  
    }
}
