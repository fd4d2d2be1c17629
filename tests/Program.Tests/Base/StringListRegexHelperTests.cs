/*
 * Tests small helpers: repairing IPv4 text, comparing and reshaping version strings, list and
 * ObservableCollection extensions, Regex wrappers that swallow bad patterns, and a secure random
 * number in a range. Each test checks edge cases such as empty segments, repeats, null keys and
 * invalid patterns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Brireria.Base.Utils.Helper;
using Xunit;

namespace Program.Tests.Base
{
    public class StringListRegexHelperTests
    {
        [Theory]
        [InlineData("192..1", "192.0.1.0")]
        [InlineData(" 10. 1 ", "10.1.0.0")]
        [InlineData("1.2.3.4", "1.2.3.4")]
        public void FixIp_FillsEmptyAndMissingSegments(string ip, string expected)
        {
            // Segments are trimmed, empty ones become 0 and missing ones are added up to four. So
            // "192..1" gives 192, 0, 1, then 0 for the missing fourth.
            Assert.Equal(expected, StringHelper.FixIPAddressEmptySegments(ip));
        }

        [Theory]
        [InlineData("1.10.0", "1.9.9", true)]
        [InlineData("1.2.3", "1.2.3", false)]
        [InlineData("1.2.3", "1.2.4", false)]
        [InlineData("1.2", "1.0.0", false)]
        [InlineData("", "1.0.0", false)]
        public void IsVersionGreater_ComparesThreeNumericParts(string v1, string v2, bool expected)
        {
            // The comparison is numeric part by part: 10 > 9, so 1.10.0 beats 1.9.9 where a text
            // compare would not. Equal versions, fewer than three parts and empty input all give
            // false.
            Assert.Equal(expected, v1.IsVersionGreater(v2));
        }

        [Fact]
        public void IsVersionGreater_NonNumericPartThrows()
        {
            // A part that is not a number throws and is not treated as false.
            Assert.Throws<FormatException>(() => "1.a.0".IsVersionGreater("1.0.0"));
        }

        [Theory]
        [InlineData("V0102CN5678CTM0304", "1.2.5678.CTM3.4")]
        [InlineData("V0102CN5678", "1.2.5678")]
        [InlineData("V1.2.3", "V1.2.3")]
        public void FormatSystemVersion_ReshapesCnVersions(string raw, string expected)
        {
            // Trace: V, then 01 and 02 become 1.2, CN is dropped before 5678, and CTM is followed
            // by 03 and 04 as 3.4. Text without that shape, such as V1.2.3, comes back unchanged.
            Assert.Equal(expected, StringHelper.FormatSystemVersion(raw));
        }

        [Fact]
        public void TryAddAll_SkipsPresentAndRepeatedItems()
        {
            var list = new List<string> { "a", "b" };
            // With the case-insensitive comparer, "B" matches "b", the second "c" matches the
            // first one just added, and "a" is already present.
            list.TryAddAll(new[] { "B", "c", "c", "a" }, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "a", "b", "c" }, list);
        }

        [Fact]
        public void GroupToDic_DropsNullKeys()
        {
            var list = new List<string> { "ab", "ac", "b", null };
            // "b" makes its own group and the null item's null key is dropped, which leaves the
            // groups a and b.
            var dic = list.GroupToDic(s => s?.Substring(0, 1));
            Assert.Equal(2, dic.Count);
            Assert.Equal(new[] { "ab", "ac" }, dic["a"]);
        }

        [Fact]
        public void ObservableSort_StableAndInPlace()
        {
            var items = new ObservableCollection<(string Name, int Key)>
                { ("c", 2), ("a", 1), ("b", 2), ("d", 0) };
            var moves = 0;
            items.CollectionChanged += (_, _) => moves++;

            // The sort is stable: c and b share key 2 and keep their order. The collection raises
            // CollectionChanged, so items are moved in place and the collection is not replaced.
            items.Sort(x => x.Key);

            Assert.Equal(new[] { "d", "a", "c", "b" }, items.Select(x => x.Name));
            Assert.True(moves > 0);
        }

        [Fact]
        public void ObservableSort_RepeatedItemsEndSorted()
        {
            var byKey = new ObservableCollection<int> { 2, 1, 2, 1 };
            byKey.Sort(x => x);
            Assert.Equal(new[] { 1, 1, 2, 2 }, byKey);

            var byComparison = new ObservableCollection<int> { 2, 1, 2, 1 };
            byComparison.Sort((a, b) => a.CompareTo(b));
            // The key selector and the comparison overloads must both leave equal items side by
            // side.
            Assert.Equal(new[] { 1, 1, 2, 2 }, byComparison);
        }

        [Fact]
        public void Regex_BadPatternGivesFalseOrInput()
        {
            Assert.True(RegexHelper.IsTryMatch("abc123", @"^\w+\d+$"));
            // "(" is not a valid pattern: IsTryMatch gives false and TryReplace returns the input
            // unchanged, with no exception.
            Assert.False(RegexHelper.IsTryMatch("abc", "("));
            Assert.Equal("a-b", RegexHelper.TryReplace("a b", @"\s", "-"));
            Assert.Equal("a b", RegexHelper.TryReplace("a b", "(", "-"));
        }

        [Fact]
        public void SecureRandom_UpperBoundExclusive()
        {
            for (var i = 0; i < 200; i++)
            {
                // The upper bound is exclusive, so only 10 or 11 may appear; 200 draws make a
                // stray 12 likely to show.
                var n = NumberHelper.GenerateSecureRandomNumber(10, 12);
                Assert.InRange(n, 10, 11);
            }
        }
    }
}
