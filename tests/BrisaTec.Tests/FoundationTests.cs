/*
 * Unit tests of the foundation the client and rules rest on: Json round trips, versioned reads and
 * error reports, XDebug.Verify's logging, the utility collections and algorithms, text sizing,
 * colour markup conversion and the caching of remote string tables. Each test builds its own
 * inputs and asserts on results, except where it needs shared state first: GameVersioning.Init
 * before a versioned parse, and EngineLoop.Run before a step that reads Time.deltaTime. The
 * Localization HTTP test uses a fake access that answers inside the call, then reads the files it
 * left under FileSystem.PersistentDataPath.
 */
namespace BrisaTec.Tests
{
    // The project's Json, XDebug and the Util collections/algorithms that the client and the rules rest on.
    public class FoundationTests
    {
        /// <summary>
        /// Three names whose ordinals 0, 1 and 2 are the bit indexes the BitSet64 checks below
        /// expect: "A|C" sets bits 0 and 2.
        /// </summary>
        enum Bit { A, B, C }

        [Fact]
        public void Json_GameSetup_RoundTrips_WithPolymorphicValue_AndVersionedRead()
        {
            // The setup travels inside an object-typed dictionary, so only the written $type tag
            // lets the parser rebuild a GameSetup and not a plain dictionary.
            var gs = new GameSetup { id = new DBID(42), rngSeed = 7, MatchType = MatchType.Versus };
            gs.players.Add(new PlayerSetup { name = "Ann", deckId = new DBID(9), deckOrdered = new List<GUID> { new GUID(3), new GUID(4) } });
            var flags = Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence;
            string text = Json.Write(new Dictionary<string, object> { { "setup", gs } }, flags);
            Assert.Contains("\"$type\":\"BrisaTec.Ccg.GameSetup\"", text);
            Assert.True(Json.Parse(text, out Dictionary<string, object> back, out string error), error);
            var gs2 = Assert.IsType<GameSetup>(back["setup"]);
            // Both writes use the same flags, so comparing the two texts checks every written
            // field at once; any field lost in the round trip shows up as a difference.
            Assert.Equal(Json.Write(gs, flags), Json.Write(gs2, flags));
            Assert.Equal(MatchType.Versus, gs2.MatchType);
            Assert.Equal(new GUID(4), gs2.players[0].deckOrdered[1]);

            // Version 20 data: GameSetupVersioner renames a player's QueueGroupChallengerId to MatchGroupId (its step to version 29).
            GameVersioning.Init();
            // With PerformVersioning the version-20 document is upgraded before binding, so the
            // old field's string "5" ends up as DBID 5 under MatchGroupId.
            Assert.True(Json.Parse("{\"$version\":20,\"players\":[{\"name\":\"Bo\",\"QueueGroupChallengerId\":\"5\"}]}", out GameSetup old, out error, Json.OptionFlags.PerformVersioning), error);
            Assert.Equal(new DBID(5), old.players[0].MatchGroupId);
        }

        [Fact]
        public void Json_MalformedDocument_ReportsWhere()
        {
            Assert.False(Json.Parse("{\n \"rngSeed\": 1,\n \"players\": [ {\"name\": \"x\"} {} ]\n}", out GameSetup _, out string error));
            Assert.Contains("LINE 3", error);
            // An enum value naming no MatchType member also fails, and the message quotes the
            // unknown name.
            Assert.False(Json.Parse("{\"MatchType\": \"NoSuchType\"}", out GameSetup _, out error));
            Assert.Contains("NoSuchType", error);
        }

        [Fact]
        public void XDebug_Verify_LogsFailure_AndReturnsCondition()
        {
            var logged = new List<string>();
            // Only Error-level messages are kept; the finally block removes the handler so it is
            // gone even when an assertion throws.
            Application.LogCallback onLog = (text, trace, type) => { if (type == LogType.Error) logged.Add(text); };
            Application.logMessageReceived += onLog;
            try
            {
                Assert.True(XDebug.Verify(true));
                // The message is a format string whose argument 12 is filled in behind the "Verify
                // failed: " prefix.
                Assert.False(XDebug.Verify(false, "card {0} missing", 12));
                // With ParamGuard.IGNORE the call still returns false, but its "(file:line)" form
                // must not reach the Error log, as checked after the finally block.
                Assert.False(XDebug.Verify(false, ParamGuard.IGNORE, "FoundationTests", 99));
            }
            finally { Application.logMessageReceived -= onLog; }
            Assert.Contains("Verify failed: card 12 missing", logged);
            Assert.DoesNotContain("Verify failed (FoundationTests:99)", logged);
        }

        [Fact]
        public void Util_Collections_And_Algorithms()
        {
            // Capacity two: the third Add must evict one entry, and which one follows recency of
            // use, not order of insertion.
            var lru = new LRUCache<int, string>(2);
            lru.Add(1, "a"); lru.Add(2, "b");
            Assert.Equal("a", lru.Get(1));            // 1 is now most recent, so 2 is evicted
            lru.Add(3, "c");
            Assert.False(lru.TryGet(2, out _));
            Assert.True(lru.TryGet(1, out _));

            // Added out of order, the values must pop smallest first: 1, 2, 4, 5.
            var pq = new PriorityQueue<int>();
            foreach (int i in new[] { 5, 1, 4, 2 }) pq.Add(i);
            Assert.Equal(new[] { 1, 2, 4, 5 }, new[] { pq.Pop(), pq.Pop(), pq.Pop(), pq.Pop() });

            // Equal seeds must give equal streams over five draws, and seeds 1 and 2 different
            // first draws.
            var r1 = new MTRng(1234); var r2 = new MTRng(1234);
            for (int i = 0; i < 5; i++) Assert.Equal(r1.GenerateUint(), r2.GenerateUint());
            Assert.NotEqual(new MTRng(1).GenerateUint(), new MTRng(2).GenerateUint());

            // Names are joined with '|' and each sets the bit of its enum ordinal; an empty name
            // between two separators makes the parse fail.
            Assert.True(BitSetCustomJsonSerializer.TryParse<Bit>("A|C", out BitSet64 bits, out _));
            Assert.True(bits.IsSet(0) && !bits.IsSet(1) && bits.IsSet(2));
            Assert.Equal("A|C", BitSetCustomJsonSerializer.ToString<Bit>(bits));
            Assert.False(BitSetCustomJsonSerializer.TryParse<Bit>("A||C", out _, out _));

            Assert.Equal(0xCBF43926u, CRC32.Add("123456789", 0));       // the CRC-32 check value

            // Only a lowercase 0x prefix reads as hexadecimal: "0x1F" gives 31, while "0X1F" is
            // refused.
            Assert.True(XString.TryParse("0x1F", out ulong hex) && hex == 31);
            Assert.False(XString.TryParse("0X1F", out _));

            // A list's scroll (XScrollList.updateScrolling, each frame) steps by one frame's time, not the time since start.
            EngineLoop.Run(3);
            // Starting at 0 with unit velocity toward x = 1, one call advances x by exactly one
            // frame's Time.deltaTime, which stays well short of the target.
            Vector2 pos = Vector2.zero, velocity = new Vector2(1f, 0f);
            Assert.True(XMath.MoveTowards(ref pos, Vector2.right, ref velocity));
            Assert.Equal(Time.deltaTime, pos.x, 5);

            // A wrapped line's width leaves out the word that wrapped: "aaa " and "bbb " are 4 wide each, wrapped at 5.
            var text = new GameObject("Text").AddComponent<TypogenicText>();
            text.Font = ScriptableObject.CreateInstance<TypogenicFont>();
            text.Size = 2f; text.WordWrap = 5f; text.Text = "aaa bbb";
            text.ComputeTypogenicTextSize(out float height, out float width);
            Assert.Equal(4f, width);
            // Height 4 is two lines of size 2: wrapping at width 5 puts "bbb" on a second line.
            Assert.Equal(4f, height);
            Object.Destroy(text.gameObject);
        }

        [Fact]
        public void Localization_TypogenicMarkup()
        {
            // A backslash-digit marker picks a colour by index: \1 opens red as a TextMeshPro
            // colour tag in RGBA hex, and \0, index 0 (white), closes it.
            Assert.Equal("a<#FF0000FF>b</color>c", Localization.ConvertTypogenicMarkupToTextMeshProMarkup("a\\1b\\0c", new[] { Color.white, Color.red }));
            // With fewer than two colours (a tooltip prefab's array) the colour marker is left as it is.
            Assert.Equal("a\\1bc", Localization.ConvertTypogenicMarkupToTextMeshProMarkup("a\\1b\\0c", new[] { Color.white }));
        }

        // A remote string table answering at once, as HttpAccessUnity's callback does.
        class StringsHttp : IHttpAccess, IHttpResponse
        {
            public System.Net.HttpStatusCode StatusCode => System.Net.HttpStatusCode.OK;
            public Dictionary<string, IEnumerable<string>> Headers { get; set; }
            public byte[] Content { get; set; }
            /// <summary>
            /// The callback runs before Request returns, so LoadFromHttp has finished its work when
            /// the call returns and the cached files can be read at once.
            /// </summary>
            public void Request(string method, string url, Dictionary<string, IEnumerable<string>> headers, System.IO.Stream body, Action<XResult<IHttpResponse>> callback) => callback(XResult.FromResult<IHttpResponse>(this));
            public void Dispose() { }
        }

        [Fact]
        public void Localization_LoadFromHttp_CachesEachNewTableWhole()
        {
            var loc = new Localization();
            // The built-in tables are loaded before any remote table is applied over them.
            loc.LoadStringTables(false);
            var http = new StringsHttp { Content = System.Text.Encoding.UTF8.GetBytes("{\"language\":\"English_US\",\"items\":{\"Hi\":\"Hello there\"}}"),
                Headers = new Dictionary<string, IEnumerable<string>> { { "etag", new[] { "\"first-table-etag\"" } } } };
            // The first table carries an etag and the arguments "1"; the second call passes "2"
            // and no etag, and the cached meta must then hold hash "2" and a null ETag.
            loc.LoadFromHttp(http, "http://strings", Localization.English, "1", "1", "1", true);
            // A newer, shorter table without an etag replaces both cached files whole.
            (http.Content, http.Headers) = (System.Text.Encoding.UTF8.GetBytes("{\"language\":\"English_US\",\"items\":{}}"), new Dictionary<string, IEnumerable<string>>());
            loc.LoadFromHttp(http, "http://strings", Localization.English, "2", "2", "2", true);
            string path = System.IO.Path.Combine(FileSystem.PersistentDataPath, Localization.English + Localization.BaseStringsSuffix);
            // The cached .json holds exactly the second body, with no trace of the first table's
            // "Hi" entry.
            Assert.Equal("{\"language\":\"English_US\",\"items\":{}}", System.IO.File.ReadAllText(path + ".json"));
            string metaText = System.IO.File.ReadAllText(path + ".meta");
            Assert.True(Json.Parse(metaText, out Localization.CachedLanguageMeta meta, out string error) && meta.Hash == "2" && meta.ETag == null, error);
            // The first meta held an etag and so was longer; any remnant of it after the closing
            // brace would fail this.
            Assert.Equal(metaText.Length, metaText.IndexOf('}') + 1);   // the meta's one object and nothing after it
        }
    }
}
