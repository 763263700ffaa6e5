/*
 * Checks KPersist both as a byte codec and as a file store under the persistent data path. The
 * Collection attribute puts these tests in one xUnit collection. Its tests don't run in parallel
 * with one another, which matters because the second test sets the global path.
 */
using System.IO;
using Xunit;

[Collection("in-process")]
public class PersistTests
{
    const string Json = "{\"id\":1001,\"name\":\"hero\",\"list\":[1,2,3]}";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SerializeThenUnserializeGivesTheJsonBack(bool compress)
    {
        byte[] data = KPersist.Serialize(Json, compress);
        Assert.NotEqual(Json, System.Text.Encoding.UTF8.GetString(data));
        Assert.Equal(Json, KPersist.Unserialize(data, 0, data.Length, compress));
    }

    [Fact]
    public void SaveThenLoadAFileUnderPersistentDataPath()
    {
        string dir = Path.Combine(Path.GetTempPath(), "persist-test");
        Directory.CreateDirectory(dir);
        UnityEngine.EngineSettings.PersistentDataPath = dir;
        Assert.True(KPersist.Save(KPersist.ToObject(Json), "config.json"));
        Assert.True(File.Exists(Path.Combine(dir, "config.json")));
        Assert.Equal(Json, KPersist.Load("config.json"));
    }
}
