/*
 * Checks CanIdFilter.TryParse against a table of texts. Accepted texts are hex ranges and single
 * IDs, with or without 0x, joined by separators including a full-width semicolon, up to the 29-bit
 * maximum 0x1FFFFFFF. Out-of-range, reversed, separator-only and multi-dash texts are refused.
 */
using BmsMonitor.App.Can;
using Xunit;

namespace BmsMonitor.App.Tests;

public class CanIdFilterTests
{
    [Theory]
    [InlineData(" ", true, new uint[] { 0x000, 0x1FFFFFFF }, new uint[] { })]
    [InlineData("100-10F；150", true, new uint[] { 0x105, 0x150 }, new uint[] { 0x110 })]
    [InlineData("0x1FFFFFFF", true, new uint[] { 0x1FFFFFFF }, new uint[] { 0x100 })]
    [InlineData("20000000", false, new uint[] { 0x000, 0x1FFFFFFF }, new uint[] { })]
    [InlineData("200-100", false, new uint[] { 0x000, 0x1FFFFFFF }, new uint[] { })]
    [InlineData(",;", false, new uint[] { 0x000, 0x1FFFFFFF }, new uint[] { })]
    [InlineData("1-2-3", false, new uint[] { 0x000, 0x1FFFFFFF }, new uint[] { })]
    public void TryParse_reads_ranges_and_a_refusal_leaves_a_match_all_filter(string text, bool parsed, uint[] matched, uint[] missed)
    {
        // A blank text is accepted and, like every refused text here, leaves a filter matching
        // both ends of the ID space.
        Assert.Equal(parsed, CanIdFilter.TryParse(text, out var filter));
        Assert.All(matched, id => Assert.True(filter.Matches(id)));
        Assert.All(missed, id => Assert.False(filter.Matches(id)));
    }
}
