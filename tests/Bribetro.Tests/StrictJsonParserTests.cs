/*
 * The strict JSON rules every signed manifest, ticket and state file is read with.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Catalog;
using Xunit;

namespace Bribetro.Tests
{
    /// <summary>
    /// Checks the strict JSON parser through ParseUtf8 on UTF-8 bytes with a size limit. Numbers
    /// come back as JsonNumber with their raw text kept, objects as Dictionary&lt;string,
    /// object&gt;, arrays as List&lt;object&gt;, and strings with their escapes decoded. Duplicate
    /// keys, too much nesting, input over the limit, trailing text, leading zeros and empty input
    /// each raise InvalidDataException.
    /// </summary>
    public class StrictJsonParserTests
    {
        /// <summary>
        /// The limit defaults to 4096 and is passed along with the UTF-8 bytes of the text.
        /// </summary>
        private static object Parse(string json, int maximum = 4096) { return StrictJsonParser.ParseUtf8(Encoding.UTF8.GetBytes(json), maximum); }

        [Fact]
        public void NumbersStayRawAndObjectsKeepTheirValues()
        {
            var root = (Dictionary<string, object>)Parse("{\"a\":2026121801,\"b\":1.0,\"c\":[true,null,\"x\\u00e9\"]}");
            var a = (JsonNumber)root["a"];
            // Raw holds the number exactly as written, so a ten-digit ordinal keeps every digit.
            Assert.Equal("2026121801", a.Raw);
            Assert.True(a.IsInteger);
            // 1.0 has a whole value but is not an integer to the parser, because it is written
            // with a fraction.
            Assert.False(((JsonNumber)root["b"]).IsInteger);
            var c = (List<object>)root["c"];
            Assert.Equal(true, c[0]);
            Assert.Null(c[1]);
            Assert.Equal("xé", c[2]);
        }

        [Fact]
        public void DuplicateKeysDepthSizeAndMalformedTextAreRejected()
        {
            Assert.Throws<InvalidDataException>(() => Parse("{\"a\":1,\"a\":2}"));
            // Two hundred nested arrays go past the parser's depth limit, even though the brackets
            // balance.
            Assert.Throws<InvalidDataException>(() => Parse(new string('[', 200) + new string(']', 200)));
            // About a hundred bytes of input against a limit of 50 must be refused for size.
            Assert.Throws<InvalidDataException>(() => Parse("{\"a\":\"" + new string('x', 100) + "\"}", 50));
            Assert.Throws<InvalidDataException>(() => Parse("{\"a\":1} x"));
            // A leading zero, as in 01, is not valid JSON.
            Assert.Throws<InvalidDataException>(() => Parse("{\"a\":01}"));
            Assert.Throws<InvalidDataException>(() => Parse(""));
        }
    }
}
