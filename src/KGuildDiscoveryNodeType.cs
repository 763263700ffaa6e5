/// <summary>
/// Node types of the guild discovery map (KDiscoveryNode.nodeType): a quest node (1) is won by
/// battles of its quest.
/// </summary>
public enum KGuildDiscoveryNodeType
{
	quest = 1
}
