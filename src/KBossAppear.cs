using UnityEngine;

/// <summary>
/// Start and Update are empty, so fields only hold inspector-assigned references.
/// </summary>
public class KBossAppear : MonoBehaviour {

    public UILabel bossName;

    public GameObject bossCamera;

    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }
}
