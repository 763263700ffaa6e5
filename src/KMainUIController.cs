/*
 * Keeps the player's 3×3 formation of character ids, where 0 marks an empty cell. A character is
 * first picked with chooseCharacter and then placed with chooseFormationPosition. SaveConfig
 * flattens the grid into the KLocalConfig singleton along with other settings, and readConfig
 * rebuilds the grid from it, which Awake does at startup.
 */
using UnityEngine;

public class KMainUIController : MonoBehaviour {
	public	int			characterId;
	public int[,] 		characterFormation;	// 角色整队表, 3*3
	public bool 		characterChosen; 	// 标志角色是否被选中, 如果被选中, 就准备往整队中加入之
	public int 			stageNumberChosen;	
	public UIToggle 	BattleEffectCheckbox;
	public KUIPopup 	prefabUIPopup;

	private int			RowTotal = 3;		// 行数
	private int			ColTotal = 3;		// 列数

	void Awake() {
		characterId = 0;
		characterFormation = new int[3, 3];

		// The file check only decides whether to load; the formation itself is read from the
		// KLocalConfig singleton, not from this path.
		string path = GetFullPath("config.json");
		if (System.IO.File.Exists(path)) {
			// readConfig returns null when no formation was stored; the empty grid created just
			// above is kept in that case.
			int[,] stored = readConfig();
			if (stored != null) {
				characterFormation = stored;
			}
		}
	}

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
	
	public	void 	chooseCharacter( int _id ) {
		characterId = _id;
		characterChosen = true;
	}
	
	public	void	chooseFormationPosition( int _row, int _col ) {
		// A character is placed only when one is chosen and its id is not already in the grid, so
		// each id holds at most one cell. An occupied target cell is overwritten, and
		// characterChosen is cleared only when the placement succeeds.
		if (characterId != 0 && !CheckExist()) {
			characterFormation[_row, _col] = characterId;
			characterChosen = false;
		}
	}
	
	public	void	removeFormationPostion( int _row, int _col ) {
		characterFormation[_row, _col] = 0;
	}
	
	public	void 	StartBattle() {
		KGlobal.loadName = "battle";
		UnityEngine.Application.LoadLevel("Loading");
	}
		
	public	int[,]	readCharacterFormation() {
		return characterFormation;
	}
	
	public 	bool	CheckExist() {
		bool flag = false;
		// Scans all nine cells with no early exit. With characterId 0, it returns true whenever
		// any cell is empty.
		for (int i = 0; i < 3; i ++) {
			for (int j = 0; j < 3; j ++) {
				if (characterFormation[j, i] == characterId) {
					flag = true;
				}
			}
		}
		return flag;
	}
	
	public	void 	SaveConfig() {
		KLocalConfig localConfig = KLocalConfig.Instance();
		localConfig.UserFormation = new int[9];
		localConfig.StageNumber = stageNumberChosen;
		localConfig.enableBattleEffect = BattleEffectCheckbox.value;
		localConfig.beginTutorial = KTutorialController.beginTutorial;
		localConfig.finishedSubStep = KTutorialController.finishedSubStep;

		for (int i = 0; i < RowTotal; i++) {
			for (int j = 0; j < ColTotal; j++) {
				// Row-major order: cell [1,2] goes to index 1*3+2 = 5, the same order readConfig
				// uses to rebuild the grid.
				localConfig.UserFormation[i*RowTotal+j] = characterFormation[i, j];
			}
		}

		localConfig.Save();

	}
	
	public	int[,]	readConfig() {
		KLocalConfig localConfig = KLocalConfig.Instance();
		int[,] temp = null;
		if (localConfig.UserFormation != null) {
			// Needs at least nine stored entries. Entries 0–2 become row 0, 3–5 become row 1 and
			// 6–8 become row 2.
			temp = new int[3, 3] { { localConfig.UserFormation[0], localConfig.UserFormation[1], localConfig.UserFormation[2] },
												{ localConfig.UserFormation[3], localConfig.UserFormation[4], localConfig.UserFormation[5] },
												{ localConfig.UserFormation[6], localConfig.UserFormation[7], localConfig.UserFormation[8] }};
		}
		return temp;
	}

	public void DrawUIGrids() {

	}
	
	private static string GetFullPath(string path) {
		// A relative name is put under persistentDataPath, so config.json becomes
		// persistentDataPath/config.json. A name starting with / is returned unchanged.
		return !path.StartsWith ("/") ? 
			(Application.persistentDataPath + "/" + path) : path;
	}
}
