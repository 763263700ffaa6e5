// The tests that run the game in this process share the engine stand-in's frame loop and the game's singletons:
// they stand in one collection, which runs one test at a time. The others run the Player in processes of their own.
[Xunit.CollectionDefinition("in-process")]
public class InProcess { }
