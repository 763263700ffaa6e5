/*
 * Holds a grid position as a row and column pair.
 */
using UnityEngine;

public class KCell
{
	public int r;
	public int c;
	
	public KCell(int row, int col)
	{
		this.r = row;
		this.c = col;
	}
}
