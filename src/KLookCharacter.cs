/*
 * While the primary mouse button is held, the assigned character turns about its own up axis by 2
 * degrees per frame, so the turning speed follows the frame rate.
 */
using UnityEngine;

public class KLookCharacter : MonoBehaviour
{
    public Transform character;

    void Start()
    {

    }

    void Update()
    {
        if (Input.GetMouseButton(0))
        {
            character.Rotate(Vector3.up * 2f);
        }
    }
}
