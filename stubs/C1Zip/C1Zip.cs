// Stand-in for ComponentOne's C1Zip (C1.C1Zip), a commercial library that is not served.
// A small working replacement with only the members SPFlash's rating-table archive uses,
// handing on to SharpZipLib, which reads password-protected (ZipCrypto and AES) zip files.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace C1.C1Zip
{
    /// <summary>
    /// An existing zip file, opened by its path
    /// </summary>
    public class C1ZipFile
    {
        /// <summary>
        /// Opens a zip file and reads its list of entries
        /// </summary>
        public C1ZipFile(string fileName)
        {
            FileName = fileName;
            var entries = new List<C1ZipEntry>();
            using (var zip = new ZipFile(fileName))
            {
                foreach (ZipEntry entry in zip)
                {
                    entries.Add(new C1ZipEntry(this, entry.Name));
                }
            }
            Entries = new C1ZipEntryCollection(entries);
        }

        /// <summary>
        /// Gets the path of the zip file
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Gets or sets the password used to extract encrypted entries
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets the entries of the zip file
        /// </summary>
        public C1ZipEntryCollection Entries { get; }

        /// <summary>
        /// Tells whether a file is a zip file that can be opened
        /// </summary>
        public static bool IsZipFile(string fileName)
        {
            try
            {
                using (new ZipFile(fileName))
                {
                    return true;
                }
            }
            catch (ZipException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The entries of a zip file
    /// </summary>
    public class C1ZipEntryCollection : IEnumerable
    {
        private readonly List<C1ZipEntry> _entries;

        internal C1ZipEntryCollection(List<C1ZipEntry> entries)
        {
            _entries = entries;
        }

        /// <summary>
        /// Tells whether an entry of that name (folders separated by '/') is in the zip file
        /// </summary>
        public bool Contains(string name)
        {
            return _entries.Exists(entry => entry.FileName == name);
        }

        public IEnumerator GetEnumerator()
        {
            return _entries.GetEnumerator();
        }
    }

    /// <summary>
    /// An entry of a zip file
    /// </summary>
    public class C1ZipEntry
    {
        private readonly C1ZipFile _owner;

        internal C1ZipEntry(C1ZipFile owner, string fileName)
        {
            _owner = owner;
            FileName = fileName;
        }

        /// <summary>
        /// Gets the name of the entry, folders separated by '/'
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Extracts the entry to a file, overwriting it, with the zip file's password
        /// </summary>
        public void Extract(string destFileName)
        {
            using (var zip = new ZipFile(_owner.FileName) { Password = _owner.Password })
            using (var input = zip.GetInputStream(zip.GetEntry(FileName)))
            using (var output = File.Create(destFileName))
            {
                input.CopyTo(output);
            }
        }
    }
}
