using Xunit;

namespace AccessibleTelnet.Tests;

public class AnsiStripperTests
{
    [Fact]
    public void SequenceSplitAcrossReadsIsConsumedWhole()
    {
        var stripper = new AnsiStripper();
        Assert.Equal("Hello ", stripper.Process("Hello \x1b[1;3"));
        Assert.Equal("world", stripper.Process("1mworld"));
    }

    [Theory]
    [InlineData("Name\x1b[5;10HValue", "Name\nValue")]          // cursor positioning starts a line
    [InlineData("Left\x1b[10CRight", "Left Right")]             // cursor forward is a gap
    [InlineData("a\u2500\u2500\u2502b", "a b")]                 // box drawing reads as one space
    [InlineData("abc\b\bd\n\bx", "ad\nx")]                      // backspace, never past the line start
    [InlineData("\x1b]0;title\aa\x1bPdata\x1b\\b", "ab")]     // string sequences to BEL or ST
    [InlineData("one\r\ntwo", "one\ntwo")]
    public void StripsToReadableText(string input, string expected) =>
        Assert.Equal(expected, new AnsiStripper().Process(input));

    [Fact]
    public void CursorMoveAtTheStartOfAReadCountsTheLastRead()
    {
        var stripper = new AnsiStripper();
        stripper.Process("word");
        Assert.Equal("\nnext\n", stripper.Process("\x1b[Hnext\n"));
        Assert.Equal("after", stripper.Process("\x1b[2Jafter"));
    }
}
