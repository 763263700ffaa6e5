/*
 * Random helpers built on Unity's generator and on one shared System.Random.
 */
using UnityEngine;
using System;

public class KProbability
{
	static System.Random smRandom = new System.Random ();

	//float parameter "chance" from 0.0 ~ 1.0
	public static bool judge (float chance) {
		if (UnityEngine.Random.value <= chance) {
			return true;
		} else {
			return false;
		}
	}

	public static int number (int min, int max) {
		// Next excludes its upper bound, so max + 1 makes the range inclusive: number(1, 6)
		// returns 1 to 6.
		return smRandom.Next (min, max + 1);
	}
}
