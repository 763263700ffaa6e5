using UnityEngine;

/// <summary>
/// Battle-time drag state on the main camera: which cells of the 3x3 grid are free to move to,
/// and which character was moved last.
/// </summary>
public class KDragCharacter : MonoBehaviour
{
	public KCharacterController CharacterS;
	/// <summary>
	/// Template id of the hero the drag tutorial asks for.
	/// </summary>
	public int tutorialCharacter;
	/// <summary>
	/// A cell is false while a character moves from or to it; the character frees both cells when
	/// it arrives or dies.
	/// </summary>
	public bool[,] enablePosition = new bool[3, 3] { { true, true, true }, { true, true, true }, { true, true, true } };

	public void setDragCharacter(KCharacterController cc, int fromRow, int fromCol, int toRow, int toCol)
	{
		CharacterS = cc;
		cc.isDragged = true;
		cc.gridDragFromRow = fromRow;
		cc.gridDragFromColumn = fromCol;
		cc.gridDragToRow = toRow;
		cc.gridDragToColumn = toCol;
		enablePosition[fromRow, fromCol] = false;
		enablePosition[toRow, toCol] = false;
	}
}
