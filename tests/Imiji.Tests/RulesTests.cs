/*
 * Unit tests pinning app rules: update version checks, word joining for wrapped Korean text,
 * Korean names for OCR language tags, and merging OCR pages into one text. Each test calls static
 * members directly and shares no state.
 */
using System.Collections.Generic;
using Imiji;
using Xunit;

public class RulesTests
{
    [Fact]
    public void UpdateOffersOnlyANewerVersion()
    {
        // Only a version above the current one counts; the current version itself, a bare "0.9", a
        // "v"-prefixed tag and null all give false.
        Assert.True(UpdateService.IsNewer("99.0.0"));
        Assert.False(UpdateService.IsNewer(AppInfo.Version));
        Assert.False(UpdateService.IsNewer("0.9"));
        Assert.False(UpdateService.IsNewer("v2"));
        Assert.False(UpdateService.IsNewer(null));
        Assert.Matches(@"^\d+\.\d+\.\d+$", AppInfo.Version);
    }

    [Fact]
    public void WrappedTextBreaksOnlyBetweenWords()
    {
        // U+2060 joins letters inside each word, never beside spaces or newlines, so wrapping
        // breaks only between words.
        Assert.Equal("사\u2060진 보\u2060기\n새 파\u2060일", AppInfo.KeepWords("사진 보기\n새 파일"));
        Assert.Equal("", AppInfo.KeepWords(""));
        Assert.Null(AppInfo.KeepWords(null));
        // An emoji is one surrogate pair: no joiner goes inside it.
        Assert.Equal("a\u2060\U0001F600", AppInfo.KeepWords("a\U0001F600"));
    }

    [Fact]
    public void OcrLanguagesShowKoreanNames()
    {
        Assert.Equal("한국어", WinOcr.NameOf("ko-KR"));
        // Tag lookup ignores letter case.
        Assert.Equal("일본어", WinOcr.NameOf("JA-jp"));
        // Unknown tags come back unchanged.
        Assert.Equal("xx-YY", WinOcr.NameOf("xx-YY"));
    }

    [Fact]
    public void ReadTextJoinsPagesWithTheirNumbers()
    {
        var one = new List<OcrPageResult> { new OcrPageResult { Page = 4, Text = "안녕하세요" } };
        // One page gets no header, whatever its number.
        Assert.Equal("안녕하세요" + System.Environment.NewLine, OcrRunner.Join(one));

        // Headers show Page plus one (0 → 1장, 2 → 3장), and trailing blank lines shrink to one
        // newline.
        var two = new List<OcrPageResult> { new OcrPageResult { Page = 0, Text = "첫 장" }, new OcrPageResult { Page = 2, Text = "셋째\n\n" } };
        string text = OcrRunner.Join(two);
        Assert.StartsWith("──────── 1장 ────────", text);
        Assert.Contains("──────── 3장 ────────", text);
        Assert.EndsWith("셋째" + System.Environment.NewLine, text);
    }
}
