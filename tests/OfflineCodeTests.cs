/*
 * Checks that codes print as two hyphen-joined four-digit halves, and that typed codes reduce to
 * their eight digits or to null.
 */
using ParentGate.Core;
using Xunit;

namespace ParentGate.Tests;

public class OfflineCodeTests
{
    [Fact]
    public void Format_splits_the_digits_in_two() => Assert.Equal("1234-5678", OfflineCode.Format("12345678"));

    /// <summary>
    /// Spaces and dashes are dropped, while seven digits or a stray letter fail.
    /// </summary>
    [Theory]
    [InlineData(" 1234-5678 ", "12345678")]
    [InlineData("12 34 56 78", "12345678")]
    [InlineData("1234-567", null)]
    [InlineData("1234-567x", null)]
    public void Normalize_keeps_eight_digits_or_gives_null(string typed, string? expected) =>
        Assert.Equal(expected, OfflineCode.Normalize(typed));
}
