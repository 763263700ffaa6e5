/*
 * Runs KConnectorApi.Request against an in-process game server, with KClient connected to that
 * server's world port. Each test first sets the server's reply or code for a route. The Request
 * helper then starts the request as a coroutine on a throwaway MonoBehaviour and turns the engine
 * loop by hand until the coroutine ends. It returns the api's last response. Dispose shuts down in
 * reverse order: client, host object, one more frame, then the server.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using LitJson;
using UnityEngine;
using Xunit;

/// <summary>
/// KConnectorApi.Request on a KClient connected to the game-server stand-in.
/// </summary>
[Xunit.Collection("in-process")]
public class ApiTests : IDisposable
{
    public class Host : MonoBehaviour
    {
    }

    readonly Server.GameServer server = new Server.GameServer();
    readonly Host host;

    public ApiTests()
    {
        // Resources.Load looks for text assets under this folder, so it must be set before the
        // client starts loading anything.
        EngineSettings.ResourcesPath = Path.Combine(Repo(), "Resources");
        host = new GameObject("api-test").AddComponent<Host>();
        KClient.Init(Server.GameServer.Host, server.WorldPort);
    }

    public void Dispose()
    {
        KClient.DestroyDefault();
        UnityEngine.Object.Destroy(host.gameObject);
        // Unity defers Destroy to the end of the frame; one step lets the host go before the
        // server shuts.
        EngineLoop.Step();
        server.Dispose();
    }

    static string Repo([CallerFilePath] string file = "")
    {
        // CallerFilePath fills in this source file's path at compile time; two folders up from
        // tests/Game.Tests is the repository root.
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));
    }

    KResponse<JsonData> Request(string route, Hashtable param)
    {
        KConnectorApi api = new KConnectorApi();
        bool done = false;
        // Run waits on the request's coroutine and then flips done, the only signal the loop below
        // can poll.
        host.StartCoroutine(Run(api.Request(route, param), () => done = true));
        // At most 3000 frames with a 1 ms sleep each, so a few seconds at least; if the reply
        // never comes, the assertion below fails rather than hanging.
        for (int i = 0; !done && i < 3000; i++)
        {
            EngineLoop.Step();
            System.Threading.Thread.Sleep(1);
        }
        Assert.True(done);
        return api.LastResponse();
    }

    static IEnumerator Run(Coroutine c, System.Action then)
    {
        yield return c;
        then();
    }

    [Fact]
    public void RequestGetsTheReplyOfItsRouteAfterOnPreHandle()
    {
        // The assertion that accountId comes back as 3 shows the $req.accountId placeholder is
        // filled from the request's own field.
        server.SetReply("connector.entryHandler.createPlayer", "{\"playerId\":7,\"accountId\":\"$req.accountId\"}");
        KResponse<JsonData> seen = null;
        KApi.Action hook = r => seen = r;
        KApi.OnPreHandle += hook;
        try
        {
            KResponse<JsonData> rs = Request("connector.entryHandler.createPlayer", new Hashtable { { "accountId", 3 } });
            Assert.Equal(200, rs.code);
            Assert.Equal(7, KPersist.AsInt(rs.data["playerId"]));
            Assert.Equal(3, KPersist.AsInt(rs.data["accountId"]));
            // Same, not Equal: the hook must see the very response object the caller ends up with.
            Assert.Same(rs, seen);
        }
        finally
        {
            // OnPreHandle is static, so a hook left attached would fire in later tests.
            KApi.OnPreHandle -= hook;
        }
    }

    [Fact]
    public void AnotherCodeReachesTheCaller()
    {
        server.SetCode("connector.entryHandler.login", 2009);
        // A null param is allowed, and the non-200 code is handed back unchanged instead of being
        // raised.
        Assert.Equal(2009, Request("connector.entryHandler.login", null).code);
    }

    [Fact]
    public void PayloadOver480CharactersGoesCompressedAndArrivesWhole()
    {
        // 600 characters, past the 480 of the test's name; two halves so a truncated or reordered
        // payload would show.
        string text = new string('a', 300) + new string('b', 300);
        server.SetReply("logic.playerHandler.changeName", "{\"name\":\"$req.name\"}");
        KResponse<JsonData> rs = Request("logic.playerHandler.changeName", new Hashtable { { "name", text } });
        // The last recorded request is the one just sent; its Compressed flag and decoded JSON are
        // checked on the server side.
        Server.GameServer.Received got = server.Requests[server.Requests.Count - 1];
        Assert.True(got.Compressed);
        Assert.Equal(text, (string)KPersist.ToObject(got.Json)["name"]);
        Assert.Equal(text, (string)rs.data["name"]);
    }
}
