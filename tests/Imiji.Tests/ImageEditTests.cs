/*
 * Checks ImageEdit's file naming: SafeName cleans a name, and UniquePath picks a free path in a
 * folder. xUnit builds a new instance for each test, so every test gets its own empty temp folder,
 * and Dispose deletes it.
 */
using System;
using System.IO;
using Imiji;
using Xunit;

public class ImageEditTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("imiji-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void NamesLoseOnlyWhatWindowsForbids()
    {
        Assert.Equal("a_b_c_d_e_f_g_h_i_j", ImageEdit.SafeName("a\\b/c:d*e?f\"g<h>i|j"));
        Assert.Equal("줄_바꿈_탭", ImageEdit.SafeName("줄\n바꿈\t탭"));
        // Dots, spaces, parentheses and digits are allowed by Windows, so they stay as they are.
        Assert.Equal("사진 (1).2024_편집", ImageEdit.SafeName("사진 (1).2024_편집"));
    }

    [Fact]
    public void SavingNeverOverwrites()
    {
        string first = ImageEdit.UniquePath(_dir, "사진_편집", "jpg");
        Assert.Equal(Path.Combine(_dir, "사진_편집.jpg"), first);
        File.WriteAllText(first, "");
        string second = ImageEdit.UniquePath(_dir, "사진_편집", "jpg");
        // Once the plain name exists, numbering starts at " (2)" and goes up by one for each taken
        // name.
        Assert.Equal(Path.Combine(_dir, "사진_편집 (2).jpg"), second);
        File.WriteAllText(second, "");
        Assert.Equal(Path.Combine(_dir, "사진_편집 (3).jpg"), ImageEdit.UniquePath(_dir, "사진_편집", "jpg"));
        // Another format is another file name.
        Assert.Equal(Path.Combine(_dir, "사진_편집.tiff"), ImageEdit.UniquePath(_dir, "사진_편집", "tiff"));
    }
}
