// Stand-in for Android (Xamarin.Android's Java.IO and Java.Util.Zip): files and streams over System.IO.
using System;
using System.IO;
using System.IO.Compression;

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public File(File parent, string child) : this(parent.Path, child)
        {
        }

        /// <summary>As in Java, a child that starts with a slash still lies inside the parent.</summary>
        public File(string parent, string child) : this(System.IO.Path.Combine(parent, child.TrimStart('/')))
        {
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public File ParentFile
        {
            get
            {
                string parent = System.IO.Path.GetDirectoryName(AbsolutePath.TrimEnd('/'));
                return parent == null ? null : new File(parent);
            }
        }

        public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);

        /// <summary>
        /// A failure to create the directory throws here, while Java's mkdirs returns false.
        /// </summary>
        public bool Mkdirs()
        {
            if (Exists())
                return false;
            Directory.CreateDirectory(Path);
            return true;
        }

        public bool CreateNewFile()
        {
            if (Exists())
                return false;
            using (System.IO.File.Create(Path))
                return true;
        }

        public bool Delete()
        {
            if (System.IO.File.Exists(Path))
                System.IO.File.Delete(Path);
            else if (Directory.Exists(Path) && Directory.GetFileSystemEntries(Path).Length == 0)
                Directory.Delete(Path);
            else
                return false;
            return true;
        }

        public override string ToString() => Path;
    }

    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public abstract class InputStream : Java.Lang.Object
    {
        /// <summary>Reads into buffer; -1 at the end, as Java does.</summary>
        public abstract int Read(byte[] buffer);

        public virtual void Close()
        {
        }
    }

    public abstract class OutputStream : Java.Lang.Object
    {
        public abstract void Write(byte[] buffer, int offset, int count);

        public virtual void Close()
        {
        }
    }

    public class FileInputStream : InputStream
    {
        readonly Stream _stream;

        public FileInputStream(File file)
        {
            _stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read);
        }

        public override int Read(byte[] buffer)
        {
            int count = _stream.Read(buffer, 0, buffer.Length);
            return count == 0 && buffer.Length > 0 ? -1 : count;
        }

        public override void Close() => _stream.Dispose();
    }

    public class FileOutputStream : OutputStream
    {
        readonly Stream _stream;

        public FileOutputStream(File file)
        {
            _stream = new FileStream(file.Path, FileMode.Create, FileAccess.Write);
        }

        public override void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);

        public override void Close() => _stream.Dispose();
    }
}

namespace Java.Util.Zip
{
    public class ZipEntry : Java.Lang.Object
    {
        internal ZipEntry(ZipArchiveEntry entry)
        {
            Entry = entry;
        }

        internal ZipArchiveEntry Entry { get; }

        public string Name => Entry.FullName;

        public bool IsDirectory => Entry.FullName.EndsWith("/", StringComparison.Ordinal);
    }

    /// <summary>Reads the entries of a zip stream one after the other, as Java's ZipInputStream.</summary>
    public class ZipInputStream : Java.IO.InputStream
    {
        readonly ZipArchive _archive;
        int _next;
        Stream _current;

        /// <summary>
        /// The whole stream is read into memory here before any entry is read, while Java reads
        /// entries lazily from the stream.
        /// </summary>
        public ZipInputStream(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            _archive = new ZipArchive(copy, ZipArchiveMode.Read);
        }

        public ZipEntry NextEntry
        {
            get
            {
                CloseEntry();
                if (_next >= _archive.Entries.Count)
                    return null;
                var entry = new ZipEntry(_archive.Entries[_next++]);
                if (!entry.IsDirectory)
                    _current = entry.Entry.Open();
                return entry;
            }
        }

        public override int Read(byte[] buffer)
        {
            if (_current == null)
                return -1;
            int count = _current.Read(buffer, 0, buffer.Length);
            // An empty buffer gives -1 here, while Java gives 0 for a zero-length read.
            return count == 0 ? -1 : count;
        }

        public void CloseEntry()
        {
            _current?.Dispose();
            _current = null;
        }

        /// <summary>
        /// Only the in-memory copy is closed, so the caller's stream stays open, while Java's close
        /// also closes the underlying stream.
        /// </summary>
        public override void Close() => _archive.Dispose();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
        }
    }
}
