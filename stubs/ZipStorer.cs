// Stand-in for the ZipStorer library, which can't be had here: only what AppCore calls,
// handing the real work on to the framework's ZipArchive.
using System.Collections.Generic;
using System.Linq;

namespace System.IO.Compression
{
    public class ZipStorer
    {
        private ZipArchive archive;

        public class ZipFileEntry
        {
            public string FilenameInZip { get; internal set; }
            internal ZipArchiveEntry Entry { get; set; }
        }

        /// <summary>
        /// Opens a zip file; one that isn't a zip throws InvalidDataException.
        /// </summary>
        public static ZipStorer Open(string filename, FileAccess access)
        {
            var stream = new FileStream(filename, FileMode.Open, access);
            try
            {
                return new ZipStorer { archive = new ZipArchive(stream, ZipArchiveMode.Read) };
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            return this.archive.Entries.Select(e => new ZipFileEntry { FilenameInZip = e.FullName, Entry = e }).ToList();
        }

        /// <summary>
        /// Writes the entry to the path, creating the folders it needs; a folder entry just makes its folder.
        /// </summary>
        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            if (entry.FilenameInZip.EndsWith("/"))
            {
                Directory.CreateDirectory(filename);
                return true;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            using (var input = entry.Entry.Open())
            using (var output = File.Create(filename))
            {
                input.CopyTo(output);
            }
            return true;
        }

        public void Close()
        {
            this.archive.Dispose();
        }
    }
}
