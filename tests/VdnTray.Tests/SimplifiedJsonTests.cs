/*
 * Pins down how SimplifiedJson reads flat text. ConvertJson turns one level of an object into a
 * string dictionary and keeps a nested object as raw text that can be parsed again.
 * ConvertToIntArray turns a comma list into numbers.
 */
using System.Collections.Generic;
using Xunit;

namespace VdnTray.Tests
{
    public class SimplifiedJsonTests
    {
        [Fact]
        public void ConvertJsonKeepsQuotedBareNegativeEmptyAndNestedValues()
        {
            Dictionary<string, string> json = SimplifiedJson.ConvertJson("{\"name\":\"a b\", \"count\":12,\"empty\":,\"nics\":{\"eth0\":\"connected\",\"fw\":[1,0]},\"text\":\"a [b {c\",\"delta\":-12,\"last\":\"z\"}");

            Assert.Equal("a b", json["name"]);
            Assert.Equal("12", json["count"]);
            Assert.Equal("", json["empty"]);
            // A nested object comes back as its inner text without the outer braces, and that text
            // parses again below.
            Assert.Equal("\"eth0\":\"connected\",\"fw\":[1,0]", json["nics"]);
            // Brackets and braces inside a quoted value open no nesting.
            Assert.Equal("a [b {c", json["text"]);
            Assert.Equal("-12", json["delta"]);
            Assert.Equal("z", json["last"]);
            Assert.Equal("connected", SimplifiedJson.ConvertJson(json["nics"])["eth0"]);
        }

        [Fact]
        public void DuplicateKeyEndsTheParse()
        {
            Dictionary<string, string> json = SimplifiedJson.ConvertJson("{\"a\":\"1\",\"a\":\"2\",\"b\":\"3\"}");

            // The parse stops at the duplicate key without throwing, keeping the first value and
            // losing every key after it.
            Assert.Equal("1", json["a"]);
            Assert.False(json.ContainsKey("b"));
        }

        [Fact]
        public void ConvertToIntArrayMakesABadPieceZero()
        {
            // Spaces around numbers are accepted; a piece that is not a number gives 0 and keeps
            // its place.
            Assert.Equal(new List<int> { 1, 2, 0, 4 }, SimplifiedJson.ConvertToIntArray("1, 2,x ,4"));
        }
    }
}
