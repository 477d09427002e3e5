/*
 * Opens one photo's whole folder. Every file there that IsImage accepts becomes a page, and the
 * opened photo's position is kept as the starting page. Each page is read straight from its file
 * on disk, and output goes to that same folder.
 */
using System;
using System.IO;
using System.Linq;

namespace Imiji
{
    /// <summary>사진 한 장을 열면 그 폴더의 사진 모두 — 이름 순서, 연 사진에서 시작.</summary>
    internal sealed class FolderImageSource : ImageSource
    {
        public FolderImageSource(string photoPath)
        {
            // The path is made absolute so that it can be compared with the full paths that
            // Directory.GetFiles returns for this folder.
            string full = Path.GetFullPath(photoPath);
            Folder = Path.GetDirectoryName(full);
            SetPages(Directory.GetFiles(Folder).Where(IsImage));
            // When the photo is not found, FindIndex gives -1, so the start falls back to page 0.
            StartIndex = Math.Max(0, Array.FindIndex(Names, n => string.Equals(n, full, StringComparison.OrdinalIgnoreCase)));
            ReadSizes();
        }

        /// <summary>연 사진의 번호.</summary>
        public int StartIndex { get; private set; }
        /// <summary>사진들이 있는 폴더.</summary>
        public string Folder { get; private set; }

        public override string SourceName => new DirectoryInfo(Folder).Name;
        public override string OutputFolder => Folder;

        protected override Stream OpenPage(int index) => File.OpenRead(Names[index]);
        protected override DateTime Modified(int index) => File.GetLastWriteTime(Names[index]);

        /// <summary>
        /// No file is held open between reads, so there is nothing to release.
        /// </summary>
        public override void Dispose() { }
    }
}
