/// <summary>
/// Loads the character prefabs, skill effect prefabs and sounds a battle needs, and stores them in
/// KBattleView's static dictionaries keyed by template or effect id, so a later load skips anything
/// already there. Each public coroutine covers one part of the load and walks a 3x3 formation grid,
/// where 0 is an empty cell and any other value is a key into a character dictionary. Each one
/// moves progressSlider through its own slice of the bar via the static loadingProgress.
/// CreateAllWaveFormations fills waves and enemies, which the enemy coroutines read, and
/// AssetInitHeroSkill resets the hero effect-id lists before it loads.
/// </summary>
public class KPreLoad : UnityEngine.MonoBehaviour {
    public UISlider progressSlider;
    /// <summary>
    /// Shared by all the coroutines; each one sets it to a point in its own slice before showing
    /// it, so it is overwritten rather than added to.
    /// </summary>
    public static float loadingProgress;

    //For Wave formation information
    public System.Collections.Generic.List<KFormation> waves;
    /// <summary>
    /// Enemy characters keyed by the negative ids that CreateAllWaveFormations writes into the wave
    /// grids, or the rival heroes map in the rival-hero case.
    /// </summary>
    public System.Collections.Generic.Dictionary<int, KCharacter> enemies;
    public int currentWaveIndex;
    private UnityEngine.Vector3 leaderInitialPosition;
    /// <summary>
    /// When false, LoadAllSkillEffect skips hit effects and their cache entries.
    /// </summary>
    public bool enableSkillEffect;

    /// <summary>
    /// Creates a GameObject named AssetLoader, adds a KAssetLoader to it and calls UpdateInstance;
    /// this runs in Awake, so it happens before this component's Start.
    /// </summary>
    private void Awake() {
        UnityEngine.GameObject assetLoatder = new UnityEngine.GameObject();
        assetLoatder.name = "AssetLoader";
        KAssetLoader loader = assetLoatder.AddComponent<KAssetLoader>();
        loader.UpdateInstance();
    }

    public System.Collections.IEnumerator AssetInitHeroPrefab() {
        KFormation playerFormation = KPlayer.Instance().CurrentFormation();
        // With no current formation there is nothing to load, and the coroutine ends at once.
        if (playerFormation == null) {
            yield break;
        }
        // Walks the 3x3 grid column by column; a cell value of 0 means an empty slot and any other
        // value is a key into heroes.
        for (int col = 0; col < 3; col++) {
            for (int row = 0; row < 3; row++) {
                if (playerFormation.Grids[row, col] != 0) {
                    int templateId = KPlayer.Instance().heroes[playerFormation.Grids[row, col]].heroId;
                    // EnemyObject holds hero and enemy prefabs alike by template id, so a template
                    // already loaded by any coroutine here is skipped.
                    if (!KBattleView.EnemyObject.ContainsKey(templateId)) {
                        yield return StartCoroutine(loadSingleCharater(templateId));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Progress counts all 9 cells of each wave, empty or not: outside the tutorial it spans 0 to
    /// 0.25, and in the tutorial 0.5 to 0.6. Example: 2 waves give 18 cells, so after the 9th cell
    /// progress is 9/18*0.25 = 0.125.
    /// </summary>
    public System.Collections.IEnumerator AssetInitEnemyPrefab() {
        float total = waves.Count * 3 * 3;
        float count = 0f;
        for (int i = 0; i < waves.Count; i++) {
            KFormation myEnemyFormation = waves[i];
            for (int _col = 0; _col < 3; _col++) {
                for (int _row = 0; _row < 3; _row++) {
                    count++;
                    if (KBattleTutorial.isBattleTutorial) {
                        loadingProgress = count / total * 0.1f;
                        setProgressValue(0.5f + loadingProgress);
                    } else {
                        loadingProgress = count / total * 0.25f;
                        setProgressValue(loadingProgress);
                    }

                    if (myEnemyFormation.Grids[_row, _col] != 0) {
                        int enemyTemplateId = enemies[myEnemyFormation.Grids[_row, _col]].heroId;
                        if (!KBattleView.EnemyObject.ContainsKey(enemyTemplateId)) {
                            yield return StartCoroutine(loadSingleCharater(enemyTemplateId));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Loads the effects of each enemy's active and must-kill skills with isHero false, so their
    /// ids stay out of the hero cache lists. Progress spans 0.65 to 0.9 outside the tutorial, and
    /// 0.75 to 0.9 inside it (0.5 plus 0.25 to 0.4).
    /// </summary>
    public System.Collections.IEnumerator AssetInitEnemySkill() {
        float total = waves.Count * 3 * 3;
        float count = 0f;
        for (int j = 0; j < waves.Count; j++) {
            KFormation myEnemyFormation = waves[j];
            for (int _col = 0; _col < 3; _col++) {
                for (int _row = 0; _row < 3; _row++) {
                    count++;
                    if (KBattleTutorial.isBattleTutorial) {
                        loadingProgress = 0.25f + (count / total) * 0.15f;
                        setProgressValue(0.5f + loadingProgress);
                    } else {
                        loadingProgress = 0.65f + (count / total) * 0.25f;
                        setProgressValue(loadingProgress);
                    }
                    if (myEnemyFormation.Grids[_row, _col] != 0) {
                        // Both skill arrays, activeSkills and mustKillSkills, are loaded; null entries mean an empty
                        // skill slot.
                        for (int i = 0; i < enemies[myEnemyFormation.Grids[_row, _col]].activeSkills.Length; i++) {
                            if (enemies[myEnemyFormation.Grids[_row, _col]].activeSkills[i] != null) {
                                yield return StartCoroutine(LoadAllSkillEffect(enemies[myEnemyFormation.Grids[_row, _col]].activeSkills[i], false));
                            }
                        }
                        for (int i = 0; i < enemies[myEnemyFormation.Grids[_row, _col]].mustKillSkills.Length; i++) {
                            if (enemies[myEnemyFormation.Grids[_row, _col]].mustKillSkills[i] != null) {
                                yield return StartCoroutine(LoadAllSkillEffect(enemies[myEnemyFormation.Grids[_row, _col]].mustKillSkills[i], false));
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resets the hero cache lists, then loads the skill effects of each hero in the battle
    /// formation with isHero true, so their ids are recorded. Progress spans 0.25 to 0.65, or 0.6
    /// to 0.75 in the tutorial.
    /// </summary>
    public System.Collections.IEnumerator AssetInitHeroSkill() {
        initEffectCacheList();
        // When a helper formation is set it replaces the saved formation at KStage.formationIndex;
        // both branches overwrite the KFormation(0) made here.
        KFormation playerFormation = new KFormation(0);
        if (KStage.battllFormationWithHelper != null) {
            playerFormation = KStage.battllFormationWithHelper;
        } else {
            playerFormation = KPlayer.Instance().formations[KStage.formationIndex];
        }
        float total = 9f;
        float count = 0f;
        for (int col = 0; col < 3; col++) {
            for (int row = 0; row < 3; row++) {
                count++;
                if (KBattleTutorial.isBattleTutorial) {
                    loadingProgress = 0.1f + (count / total) * 0.15f;
                    setProgressValue(0.5f + loadingProgress);
                } else {
                    loadingProgress = 0.25f + (count / total) * 0.4f;
                    setProgressValue(loadingProgress);
                }

                if (playerFormation.Grids[row, col] != 0) {
                    KCharacter tempCharacter = new KCharacter();
                    // Outside the tutorial, a grid key not found among the player's heroes is
                    // taken as the helper, so KStage.helperCharacter is used; the tutorial reads
                    // its own hero table.
                    if (!KBattleTutorial.isBattleTutorial) {
                        if (KPlayer.Instance().heroes.ContainsKey(playerFormation.Grids[row, col])) {
                            tempCharacter = KPlayer.Instance().heroes[playerFormation.Grids[row, col]];
                        } else {
                            tempCharacter = KStage.helperCharacter;
                        }
                    } else {
                        tempCharacter = KBattleTutorial.heros[playerFormation.Grids[row, col]];
                    }

                    for (int i = 0; i < tempCharacter.activeSkills.Length; i++) {
                        if (tempCharacter.activeSkills[i] != null) {
                            yield return StartCoroutine(LoadAllSkillEffect(tempCharacter.activeSkills[i], true));
                        }
                    }
                    for (int i = 0; i < tempCharacter.mustKillSkills.Length; i++) {
                        if (tempCharacter.mustKillSkills[i] != null) {
                            yield return StartCoroutine(LoadAllSkillEffect(tempCharacter.mustKillSkills[i], true));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Loads the effects of every skill listed in the quest's skill waves, skipping a null quest,
    /// skill-wave list or skill list. It reports no progress.
    /// </summary>
    public System.Collections.IEnumerator AssetInitQuestSkill() {
        if (KStage.quest != null && KStage.quest.skills != null) {
            foreach (KQuestSkillWave qsw in KStage.quest.skills) {
                if (qsw.skills != null) {
                    foreach (KQuestSkill qs in qsw.skills) {
                        yield return StartCoroutine(LoadAllSkillEffect(qs.skill, false));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the replay's heroes from the leading battle log entries whose type is 4, stopping
    /// at the first entry of another type, and loads each hero's prefab and skill effects. If a
    /// hero id is already in KReplay.heroCharacter, the stored character is kept and the prefab
    /// load is skipped, but skills are still loaded from the new character.
    /// </summary>
    public System.Collections.IEnumerator AssetInitPvpHero() {
        int replayIndexCount = 0;
        while (KPersist.AsInt(KReplay.battleLog[replayIndexCount]["type"]) == 4) {
            int _templateId = KPersist.AsInt(KReplay.battleLog[replayIndexCount]["templateId"]);
            KCharacter _character = KCharacter.SummonWithTemplateId(
                KPersist.AsInt(KReplay.battleLog[replayIndexCount]["templateId"]),
                1,
                0,
                0,
                1);
            _character.id = KPersist.AsInt(KReplay.battleLog[replayIndexCount]["id"]);
            _character.RankUp(
                KPersist.AsInt(KReplay.battleLog[replayIndexCount]["rank"]),
                KPersist.AsInt(KReplay.battleLog[replayIndexCount]["rankLv"]));
            _character.SetExp(
                KPersist.AsInt(KReplay.battleLog[replayIndexCount]["lv"]),
                KPersist.AsInt(KReplay.battleLog[replayIndexCount]["exp"]));
            _character.ClassLvUp(KPersist.AsInt(KReplay.battleLog[replayIndexCount]["classLv"]));
            if (!KReplay.heroCharacter.ContainsKey(KPersist.AsInt(KReplay.battleLog[replayIndexCount]["id"]))) {
                KReplay.heroCharacter.Add(
                    KPersist.AsInt(KReplay.battleLog[replayIndexCount]["id"]),
                    _character);
                if (!KBattleView.EnemyObject.ContainsKey(KPersist.AsInt(KReplay.battleLog[replayIndexCount]["templateId"]))) {
                    yield return StartCoroutine(loadSingleCharater(_templateId));
                }
            }
            // Progress takes three steps per hero out of 36, so it reaches 1 after 12 heroes.
            // Example: the hero at index 2 moves it to 7/36, then 8/36, then 9/36 = 0.25.
            loadingProgress = (replayIndexCount * 3f + 1f) / 36f;
            setProgressValue(loadingProgress);
            foreach (KActiveSkill _activeSkill in _character.activeSkills) {
                if (_activeSkill != null) {
                    yield return StartCoroutine(LoadAllSkillEffect(_activeSkill, false));
                }
            }
            loadingProgress = (replayIndexCount * 3f + 2f) / 36f;
            setProgressValue(loadingProgress);
            foreach (KActiveSkill _mustSkill in _character.mustKillSkills) {
                if (_mustSkill != null) {
                    yield return StartCoroutine(LoadAllSkillEffect(_mustSkill, false));
                }
            }
            loadingProgress = (replayIndexCount * 3f + 3f) / 36f;
            setProgressValue(loadingProgress);
            replayIndexCount++;
        }
    }

    /// <summary>
    /// Loads one skill's release, missile, optional hit and buff effects, each into its own
    /// KBattleView dictionary by category number 1 to 4, and records the ids for heroes. The two
    /// sounds are loaded synchronously at the end, after every effect load has finished.
    /// </summary>
    public System.Collections.IEnumerator LoadAllSkillEffect(KActiveSkill mySkill, bool isHero) {
        yield return StartCoroutine(loadSingleSkillEffect(mySkill.releaseEffectId, 1, KAssetType.SkillRelease));
        addEffectCacheList(1, mySkill.releaseEffectId, isHero);
        yield return StartCoroutine(loadSingleSkillEffect(mySkill.missileEffectId, 2, KAssetType.SkillMissile));
        addEffectCacheList(2, mySkill.missileEffectId, isHero);
        if (enableSkillEffect) {
            yield return StartCoroutine(loadSingleSkillEffect(mySkill.hitEffectId, 3, KAssetType.SkillHit));
            addEffectCacheList(3, mySkill.hitEffectId, isHero);
        }
        if (mySkill.effects != null) {
            foreach (KSkillEffect _effect in mySkill.effects) {
                if (_effect.buffs != null) {
                    foreach (KBuff _buff in _effect.buffs) {
                        yield return StartCoroutine(loadSingleSkillEffect(_buff.buffType.effectId, 4, KAssetType.SkillBuff));
                        addEffectCacheList(4, _buff.buffType.effectId, isHero);
                    }
                }
            }
        }

        loadSingleSound(mySkill.releaseSkillId, KSoundType.release);
        loadSingleSound(mySkill.hitSkillId, KSoundType.hit);
    }

    /// <summary>
    /// _skillProcess picks the dictionary: 1 release, 2 missile, 3 hit, 4 buff. With any other
    /// value nothing counts as cached, and a loaded prefab is not stored.
    /// </summary>
    public System.Collections.IEnumerator loadSingleSkillEffect(int EffectId /*the id of effect*/, int _skillProcess,  KAssetType _assetType) {
        bool hasContain = false;
        switch(_skillProcess) {
            case 1:
                if (KBattleView.releaseEffect.ContainsKey(EffectId))
                    hasContain = true;
                break;
            case 2:
                if (KBattleView.missileEffect.ContainsKey(EffectId))
                    hasContain = true;
                break;
            case 3:
                if (KBattleView.hitEffect.ContainsKey(EffectId))
                    hasContain = true;
                break;
            case 4:
                if (KBattleView.buffEffect.ContainsKey(EffectId))
                    hasContain = true;
                break;
        }

        string pathEffect = KAssetLoader.getPath(EffectId, _assetType);
        UnityEngine.GameObject prefabEffect = null;
        if (!hasContain) {
            // A prefab under Resources/Skills comes first; the asset bundle at the loader's path
            // is opened only when that load returns null.
            prefabEffect = UnityEngine.Resources.Load(
                "Skills/" + KAssetLoader.GetName(EffectId, _assetType),
                typeof(UnityEngine.GameObject)) as UnityEngine.GameObject;
            if (prefabEffect == null) {
                UnityEngine.AssetBundleCreateRequest acr = KResManager.LoadAssetBundleAsync(pathEffect);
                yield return acr;
                if (acr != null) {
                    prefabEffect = acr.assetBundle.Load(
                        KAssetLoader.GetName(EffectId, _assetType),
                        typeof(UnityEngine.GameObject)) as UnityEngine.GameObject;
                    // Unload(false) frees the bundle but keeps objects already loaded from it, so
                    // prefabEffect stays usable.
                    acr.assetBundle.Unload(false);
                } else {
                    KDebug.Log("null"+_assetType + EffectId);
                }
            }
            if (prefabEffect != null) {
                // The id is checked again because another coroutine may have added it while this
                // one waited on the bundle.
                switch (_skillProcess) {
                    case 1:
                        if (!KBattleView.releaseEffect.ContainsKey(EffectId))
                            KBattleView.releaseEffect.Add(EffectId, prefabEffect);
                        break;
                    case 2:
                        if (!KBattleView.missileEffect.ContainsKey(EffectId))
                            KBattleView.missileEffect.Add(EffectId, prefabEffect);
                        break;
                    case 3:
                        if (!KBattleView.hitEffect.ContainsKey(EffectId))
                            KBattleView.hitEffect.Add(EffectId, prefabEffect);
                        break;
                    case 4:
                        if (!KBattleView.buffEffect.ContainsKey(EffectId))
                            KBattleView.buffEffect.Add(EffectId, prefabEffect);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Asks KAssetLoader to load the template's prefab asynchronously. LoadCharacterCallback gets
    /// the result, with the template id bound as its second argument through parameters[1].
    /// </summary>
    public System.Collections.IEnumerator loadSingleCharater(int TemplateId) {
        EventDelegate ed = new EventDelegate(this, "LoadCharacterCallback");
        ed.parameters[1] = new EventDelegate.Parameter(TemplateId);
        yield return StartCoroutine(KAssetLoader.Instance().LoadCharacterAsync(TemplateId, ed, 0f));
    }

    private void LoadCharacterCallback(UnityEngine.GameObject prefab, int id) {
        if (prefab != null) {
            KBattleView.EnemyObject.Add(id, prefab);
            KDebug.Log("add enemy " + id);
        } else if (id > 1000 && id != 1101) {
            EventDelegate errorCallback = new EventDelegate(this, "LoadCharacterCallback");
            errorCallback.parameters[1] = new EventDelegate.Parameter(id);
            StartCoroutine(KAssetLoader.Instance().LoadCharacterAsync(1101, errorCallback, 0f));
        }
    }

    /// <summary>
    /// Builds waves and enemies from KStage.waveData, or for a rival hero from one formation and
    /// KStage.rivalHeroes. Each wave entry gets a new negative key starting at -1, so a key never
    /// equals the empty-cell value 0.
    /// </summary>
    public void CreateAllWaveFormations(LitJson.JsonData json) {
        currentWaveIndex = -1;
        waves = new System.Collections.Generic.List<KFormation>();
        enemies = new System.Collections.Generic.Dictionary<int, KCharacter>();
        int _wave, _row, _col;
        int _enemyCount = -1;
        if (!KStage.isRivalHero) {
            for (int i = 0; i < KStage.waveData.Count; i++) {
                _wave = KPersist.AsInt(KStage.waveData[i]["wave"]);
                // Row and column are 1-based in the data and 0-based in the grid.
                _row = KPersist.AsInt(KStage.waveData[i]["row"]) - 1;
                _col = KPersist.AsInt(KStage.waveData[i]["col"]) - 1;
                // Pads the list up to the entry's wave number and writes the cell in the last
                // formation. Example: a first entry with wave 2, row 1 and col 3 adds two
                // formations and sets waves[1].Grids[0,2] = -1, with enemies[-1] built from that
                // entry.
                while (waves.Count < _wave) {
                    waves.Add(new KFormation(1));
                }
                waves[waves.Count - 1].Grids[_row, _col] = _enemyCount;
                KCharacter _enemy = new KCharacter(_enemyCount);
                _enemy.InitAsEnemyWithJson(KStage.waveData[i]);
                enemies.Add(_enemyCount, _enemy);
                _enemyCount--;
            }
        } else {
            waves.Add(new KFormation(1));
            waves[waves.Count - 1].Grids = KStage.rivalHeroFormation;
            enemies = KStage.rivalHeroes;
        }
    }

    private void setProgressValue(float value) {
        progressSlider.value = value;
    }

    /// <summary>
    /// Loads prefabs for the tutorial hero formation, using KBattleTutorial.heros for the grid
    /// keys; it reports no progress.
    /// </summary>
    public System.Collections.IEnumerator AssetInitTutorialHeroPrefab() {
        KFormation myEnemyFormation = KBattleTutorial.heroWave;
        for (int _col = 0; _col < 3; _col++) {
            for (int _row = 0; _row < 3; _row++) {
                if (myEnemyFormation.Grids[_row, _col] != 0) {
                    int enemyTemplateId = KBattleTutorial.heros[myEnemyFormation.Grids[_row, _col]].heroId;
                    if (!KBattleView.EnemyObject.ContainsKey(enemyTemplateId)) {
                        yield return StartCoroutine(loadSingleCharater(enemyTemplateId));
                    }
                }
            }
        }
    }

    public System.Collections.IEnumerator InitPlayer() {
        KPlayer.Instance().Login();
        yield return null;
    }
    public System.Collections.IEnumerator InitGuildInfo() {
        // A guildId of 0 skips the guild request.
        if (KPlayer.Instance().guildId == 0) {
            yield break;
        }
        yield return StartCoroutine(KGuild.GetGuildInfo(null, true));
    }
    public System.Collections.IEnumerator InitRaidInfo() {
        // Raid data is requested only after the saga unlock check passes.
        if (!KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockSaga, false)) {
            yield break;
        }
        yield return StartCoroutine(KRaid.RequireAllRaid());
    }

    /// <summary>
    /// Only a non-null clip is cached, so a sound that failed to load is tried again on the next
    /// call with that id.
    /// </summary>
    public void loadSingleSound(int id, KSoundType soundType) {
        if (!KBattleView.soundEffect.ContainsKey(id)) {
            UnityEngine.AudioClip clip = KAssetLoader.loadSound(id, soundType);
            if (clip != null) {
                KBattleView.soundEffect.Add(id, clip);
            }
        }
    }

    /// <summary>
    /// New empty lists replace the old ones, dropping any ids recorded before.
    /// </summary>
    public void initEffectCacheList() {
        KBattleView.releaseEffectCacheId = new System.Collections.Generic.List<int>();
        KBattleView.missileEffectCacheId = new System.Collections.Generic.List<int>();
        KBattleView.hitEffectCacheId = new System.Collections.Generic.List<int>();
        KBattleView.buffEffectCacheId = new System.Collections.Generic.List<int>();
    }
    /// <summary>
    /// Records each effect id once per category, and only for heroes; enemy effects are loaded but
    /// not listed here.
    /// </summary>
    public void addEffectCacheList(int _skillProcess, int EffectId, bool isHero) {
        if (isHero) {
            switch (_skillProcess) {
                case 1:
                    if (!KBattleView.releaseEffectCacheId.Contains(EffectId)) {
                        KBattleView.releaseEffectCacheId.Add(EffectId);
                    }
                    break;
                case 2:
                    if (!KBattleView.missileEffectCacheId.Contains(EffectId)) {
                        KBattleView.missileEffectCacheId.Add(EffectId);
                    }
                    break;
                case 3:
                    if (!KBattleView.hitEffectCacheId.Contains(EffectId)) {
                        KBattleView.hitEffectCacheId.Add(EffectId);
                    }
                    break;
                case 4:
                    if (!KBattleView.buffEffectCacheId.Contains(EffectId)) {
                        KBattleView.buffEffectCacheId.Add(EffectId);
                    }
                    break;
            }
        }
    }
}
