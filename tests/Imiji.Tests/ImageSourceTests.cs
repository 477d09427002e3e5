/*
 * Checks ImageSource's extension tests and its name ordering. Also checks what ZipImageSource and
 * FolderImageSource list when opened on archives and folders built in a per-test temp folder.
 * Every picture is an empty file or an empty zip entry. Windows cannot decode these, so ReadSizes
 * catches the error and the sizes stay 0 × 0, which these tests do not look at.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Imiji;
using Xunit;

public class ImageSourceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("imiji-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes empty entries; a name ending in "/" becomes a folder entry, whose Name is empty.
    /// </summary>
    private string Zip(string name, params string[] entries)
    {
        string path = Path.Combine(_dir, name);
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string e in entries) z.CreateEntry(e);
        return path;
    }

    [Fact]
    public void OpensOnlyPicturesAndArchives()
    {
        foreach (string p in new[] { "a.jpg", "B.JPEG", "c.jfif", "d.png", "e.gif", "f.bmp", "g.tif", "h.TIFF", "i.webp", "j.heic", "k.heif", "l.avif", "m.ico" })
            Assert.True(ImageSource.IsImage(p), p);
        // "jpg" has no extension, "a.jpg.bak" ends in .bak, and an archive is not a picture.
        foreach (string p in new[] { "a.txt", "a.zip", "a.pdf", "jpg", "a.jpg.bak" })
            Assert.False(ImageSource.IsImage(p), p);
        Assert.True(ImageSource.IsArchive(@"C:\만화\1권.CBZ"));
        Assert.True(ImageSource.IsArchive("a.zip"));
        Assert.False(ImageSource.IsArchive("a.rar"));
    }

    [Fact]
    public void NamesSortAsPeopleRead()
    {
        var names = new List<string> { "page10.jpg", "Page2.jpg", "page1.jpg", "page01b.jpg", "cover.jpg", "page2a.jpg" };
        names.Sort(ImageSource.CompareNames);
        // "page1" comes before "page01b" because the numbers are equal and "." sorts before "b".
        // "Page2" comes before "page2a" because case is ignored and "." sorts before "a".
        Assert.Equal(new[] { "cover.jpg", "page1.jpg", "page01b.jpg", "Page2.jpg", "page2a.jpg", "page10.jpg" }, names);
        // Equal by the rules, the order is still fixed both ways.
        Assert.Equal(-ImageSource.CompareNames("01.jpg", "1.jpg"), ImageSource.CompareNames("1.jpg", "01.jpg"));
        Assert.NotEqual(0, ImageSource.CompareNames("01.jpg", "1.jpg"));
    }

    [Fact]
    public void ComicListsItsPicturesInNameOrder()
    {
        // The folder entry, notes.txt and the second vol/1.gif are skipped, which leaves three
        // pages; PageName drops the "vol/" part.
        string path = Zip("1권.cbz", "vol/10.jpg", "vol/", "vol/2.png", "notes.txt", "vol/1.gif", "vol/1.gif");
        using (var src = new ZipImageSource(path))
        {
            Assert.Equal(3, src.PageCount);
            Assert.Equal(new[] { "1.gif", "2.png", "10.jpg" }, new[] { src.PageName(0), src.PageName(1), src.PageName(2) });
            Assert.Equal("1권.cbz", src.SourceName);
            // Output goes to the folder that holds the archive.
            Assert.Equal(_dir, src.OutputFolder);
            Assert.False(src.HasText);
        }
    }

    [Fact]
    public void ComicWithoutPicturesSaysSo()
    {
        var ex = Assert.Throws<OpenException>(() => new ZipImageSource(Zip("empty.zip", "readme.txt", "img/")));
        Assert.Contains("그림이 없습니다", ex.Message);
        // The archive was released: the file can be removed at once.
        File.Delete(Path.Combine(_dir, "empty.zip"));
        File.WriteAllText(Path.Combine(_dir, "broken.zip"), "not a zip");
        // A file that is not a zip fails inside ZipFile.OpenRead with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new ZipImageSource(Path.Combine(_dir, "broken.zip")));
    }

    [Fact]
    public void PhotoOpensWithItsFolder()
    {
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "여행 사진")).FullName;
        foreach (string n in new[] { "IMG_10.jpg", "IMG_9.png", "메모.txt", "IMG_1.heic" })
            File.WriteAllText(Path.Combine(folder, n), "");
        using (var src = new FolderImageSource(Path.Combine(folder, "IMG_9.png")))
        {
            Assert.Equal(3, src.PageCount);
            Assert.Equal("IMG_1.heic", src.PageName(0));
            // Sorted, the folder reads IMG_1, IMG_9, IMG_10, so the opened IMG_9.png is index 1;
            // the .txt file is left out.
            Assert.Equal(1, src.StartIndex);
            Assert.Equal("IMG_9.png", src.PageName(src.StartIndex));
            Assert.Equal(folder, src.Folder);
            Assert.Equal("여행 사진", src.SourceName);
            Assert.Equal(folder, src.OutputFolder);
        }
    }
}
