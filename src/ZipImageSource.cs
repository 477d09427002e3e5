using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Imiji
{
    /// <summary>만화 압축 파일(zip · cbz) — 풀지 않고 안의 그림을 이름 순서대로.</summary>
    internal sealed class ZipImageSource : ImageSource
    {
        private readonly string _path;
        private readonly ZipArchive _zip;
        private readonly Dictionary<string, ZipArchiveEntry> _entries = new Dictionary<string, ZipArchiveEntry>();

        public ZipImageSource(string archivePath)
        {
            _path = archivePath;
            _zip = ZipFile.OpenRead(archivePath);
            // Folders and files that are not pictures are skipped. A name that appears twice keeps
            // its first entry.
            foreach (ZipArchiveEntry e in _zip.Entries)
                if (e.Name.Length > 0 && IsImage(e.FullName) && !_entries.ContainsKey(e.FullName)) _entries.Add(e.FullName, e);
            if (_entries.Count == 0)
            {
                _zip.Dispose();
                throw new OpenException("압축 파일 안에 볼 수 있는 그림이 없습니다.\n\n" + Path.GetFileName(archivePath));
            }
            SetPages(_entries.Keys);
            ReadSizes();
        }

        public override string SourceName => Path.GetFileName(_path);
        public override string OutputFolder => Path.GetDirectoryName(Path.GetFullPath(_path));

        /// <summary>
        /// ZipArchive is not safe for several threads, so each picture is read whole into memory
        /// under a lock and decoded from there.
        /// </summary>
        protected override Stream OpenPage(int index)
        {
            var ms = new MemoryStream();
            lock (_zip)
                using (Stream s = _entries[Names[index]].Open()) s.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }

        protected override DateTime Modified(int index) => _entries[Names[index]].LastWriteTime.LocalDateTime;

        public override void Dispose()
        {
            lock (_zip) _zip.Dispose();
        }
    }
}
