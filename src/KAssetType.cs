/// <summary>
/// Categories of game assets, from characters and skill effects to raid textures and icons.
/// </summary>
public enum KAssetType
{
	Character = 0,
	Environment = 1,
	Equipment = 2,
	DeadAnimation = 3,
	Others = 4,
	SkillRelease = 5,
	SkillMissile = 6,
	SkillHit = 7,
	SkillBuff = 8,
	UITalk = 9,
	RaidBoss = 10,
	SkillIcon = 11,
	Items = 12,
	RaidTextureBundle = 13,
	RaidPortrait = 14,
	RaidIcon = 15,
}
