/*
 * Holds static state for the tutorial battle: GoBattleTutorial sets the mode and the
 * isBattleTutorial flag read by KBattleTutorialController, then loads the battle, and
 * CreateHeroWaveFormations builds the tutorial wave from guideHero.json.
 */
using UnityEngine;
using LitJson;
using System.Collections.Generic;

public class KBattleTutorial : MonoBehaviour {
	public static bool isBattleTutorial = false;
	public static JsonData waveData;
	public static Dictionary<int,KCharacter> heros;
	public static KFormation heroWave;
	public static JsonData heroWaveData;
	
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
	
	public void initHeroWaveData() {
		waveData = KResManager.LoadJsonData("guideHero.json");
	}

	public static void CreateHeroWaveFormations()
	{
		heros = new Dictionary<int,KCharacter>();
		int row;
		int col;
		int index=1;
		
		var heroWaveData = KResManager.LoadJsonData("guideHero.json");
		waveData = heroWaveData["90000"];
		heroWave = new KFormation(0);
		for (var i = 0; i < waveData.Count; i++) {
			row = KPersist.AsInt(waveData[i]["row"]) - 1;
			// Rows become zero-based and columns are mirrored, so col 1 gives 2 and col 3 gives 0;
			// each grid cell stores the index, from 1, that also keys heros.
			col = 2-(KPersist.AsInt(waveData[i]["col"]) - 1);
			heroWave.helperId = 0;
			heroWave.Grids[row, col] = index;
			KCharacter hero = new KCharacter(index);
			hero.InitAsEnemyWithJson(waveData[i]);
			heros.Add(index,hero);
			index++;
		}
		KStage.battllFormationWithHelper = heroWave;
	}
	
	public void GoBattleTutorial()
	{
		KStage.mode = KStage.Mode.PVE;
		KPageFormation.battleType = KPageFormation.BattleType.quest;
		isBattleTutorial = true;
		KBattleTutorialController.enableDrag=false;
		KMainUI.LoadBattle();
	}
}
