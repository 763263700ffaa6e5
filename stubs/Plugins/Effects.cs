// Stand-in for the effect scripts MeleeWeaponTrail (a weapon's trail) and SZUIRenderQueue (sets an effect's
// render queue under NGUI): they keep the values set and draw nothing.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool Emit { get; set; }
    public bool Use { get; set; }
}

public class SZUIRenderQueue : MonoBehaviour
{
    public int renderQueue;
}
