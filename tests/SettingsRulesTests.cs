/*
 * Exercises the pure checks behind the driver's settings, each called directly with no driver or
 * bridge running. Address and token checks return null when the input is accepted and otherwise a
 * message for the user, with the address check also handing back the host and port it read. The
 * remaining tests cover adding a port to a displayed address, pulling tokens out of pasted text,
 * the JSON reader and writer used for bridge messages, and the escaping that turns device uids and
 * group names into child ids.
 */
using System.Collections.Generic;
using TriMesh.Core;
using TriMesh.CrestronHome;
using Xunit;

namespace TriMesh.Tests
{
    /// <summary>The rules the settings rest on: the address, the token, and the text they travel in.</summary>
    public class SettingsRulesTests
    {
        /// <summary>
        /// Wraps the address check so each case below fits on one line; host and port are written
        /// even when an error message comes back.
        /// </summary>
        private static string Address(string typed, out string host, out int port)
        {
            return BridgeClient.CheckAddress(typed, out host, out port);
        }

        [Fact]
        public void CheckAddress_TakesHostAndPortAndSaysWhatIsWrong()
        {
            string host;
            int port;
            // Spaces around the address are dropped and the number after the colon becomes the
            // port.
            Assert.Null(Address(" bridge.local:8443 ", out host, out port));
            Assert.Equal(("bridge.local", 8443), (host, port));
            // Text with several colons is kept whole as the host, and with no port given the port
            // comes back as 443.
            Assert.Null(Address("fe80::1", out host, out port));
            Assert.Equal(("fe80::1", 443), (host, port));

            // Blank text and a port with no host ask for the address with the same message.
            Assert.Equal("Enter the Bridge Address to get started.", Address("  ", out host, out port));
            Assert.Equal("Enter the Bridge Address to get started.", Address(":8443", out host, out port));
            Assert.Contains("no https://", Address("wss://bridge", out host, out port));
            Assert.Contains("no / in it", Address("bridge/api", out host, out port));
            Assert.Equal("Bridge Address has a space in it.", Address("bri dge", out host, out port));
            // A sign before the port is refused, and so is 70000, which lies above the highest TCP
            // port.
            Assert.Contains("port number that is not valid", Address("bridge:+443", out host, out port));
            Assert.Contains("port number that is not valid", Address("bridge:70000", out host, out port));
        }

        [Fact]
        public void CheckToken_RefusesAnEmptyTokenAndOneWithASpaceInside()
        {
            // Spaces around the token are dropped, null asks for the token, and a line break
            // inside it is refused.
            Assert.Null(BridgeClient.CheckToken("  siapi_abc  "));
            Assert.Equal("Enter the API Token from the bridge web interface.", BridgeClient.CheckToken(null));
            Assert.Contains("space or line break", BridgeClient.CheckToken("siapi_ab\ncd"));
        }

        [Fact]
        public void WithPort_WritesThePortUnlessItIsTheStandardOneOrAlreadyThere()
        {
            // The port is written after the trimmed host unless it is 443 or the host already
            // carries one, and null gives an empty string.
            Assert.Equal("bridge.local:8443", BridgePlatform.WithPort(" bridge.local ", 8443));
            Assert.Equal("bridge.local", BridgePlatform.WithPort("bridge.local", 443));
            Assert.Equal("bridge.local:9000", BridgePlatform.WithPort("bridge.local:9000", 8443));
            Assert.Equal("", BridgePlatform.WithPort(null, 8443));
        }

        [Fact]
        public void ApiToken_FindsTokensInTextAndLeavesMasksAlone()
        {
            // A token ends where the next prefix begins or at a comma, so two tokens are found in
            // one run, and a bare prefix with nothing after it is skipped.
            Assert.Equal(new[] { "siapi_abc", "siapi_def" }, ApiToken.FindAll("token: siapi_abcsiapi_def, siapi_ and more"));
            // A token inside a sentence is cut out without the full stop after it, text with no
            // prefix is kept trimmed, and mask characters or blank text give null.
            Assert.Equal("siapi_x1", ApiToken.Clean(" Your token is siapi_x1. "));
            Assert.Equal("plain-token", ApiToken.Clean(" plain-token "));
            Assert.Null(ApiToken.Clean("••••●●**"));
            Assert.Null(ApiToken.Clean("   "));
        }

        [Fact]
        public void Json_ReadsAndWritesTheBridgesMessages()
        {
            object parsed = Json.Parse(" {\"a\":[1,2.5,true,null,\"x\\u0041\\n\"],\"b\":{\"c\":-0.5e1}} ");
            Assert.Equal(-5d, Json.AsNumber(Json.Select(parsed, "b", "c")));
            // Selecting a name inside an array gives null instead of throwing.
            Assert.Null(Json.Select(parsed, "a", "c"));
            Assert.Equal("{\"a\":[1,2.5,true,null,\"xA\\n\"],\"b\":{\"c\":-5}}", Json.Write(parsed));
            Assert.Equal("[null,\"\\u0001\",1E+20]", Json.Write(new List<object> { double.NaN, "\u0001", 1e20 }));

            // Refused are a second top-level value, trailing commas, a leading zero, a raw tab
            // inside a string, single quotes, empty text and arrays nested 70 deep.
            foreach (string bad in new[] { "1 2", "{\"a\":1,}", "[1,]", "01", "\"a\tb\"", "{'a':1}", "", new string('[', 70) + new string(']', 70) })
                Assert.Throws<JsonFormatException>(() => Json.Parse(bad));
            Assert.Throws<System.ArgumentException>(() => Json.Write(new object()));
        }

        [Fact]
        public void ShadeIds_EscapeWhatIsNotALetterOrDigit()
        {
            // Letters, digits and hyphens are kept in uid ids, and every other character becomes
            // an underscore followed by hex digits, so "a b." becomes "a_20b_2E" and an empty uid
            // becomes "_".
            Assert.Equal("zigbee-0x1A", ShadeIds.ForUid("zigbee-0x1A"));
            Assert.Equal("a_20b_2E", ShadeIds.ForUid("a b."));
            Assert.Equal("_F0_9F_98_80_D8_00", ShadeIds.ForUid("\U0001F600\uD800"));
            Assert.Equal("_", ShadeIds.ForUid(""));
            // Group ids start with "group-" and escape with a hyphen instead of an underscore, so
            // the hyphen itself is escaped as -2D.
            Assert.Equal("group-Living-20Room-2Dzigbee-3A", ShadeIds.ForGroup("Living Room-zigbee:"));
        }
    }
}
