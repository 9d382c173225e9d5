using System;
using System.IO;
using C1.C1Zip;

namespace RatingTableUpdater
{
    /// <summary>
    /// This class is used to decompress and access the rating table archive.
    /// </summary>
    internal class RatingTableArchive : IDisposable
    {
        /// <summary>
        /// The control folder name in the archive where control tables exist.
        /// </summary>
        private const string ControlTableFolderName = "Control/";

        /// <summary>
        /// The power folder name in the archive where power tables exist.
        /// </summary>
        private const string PowerTableFolderName = "Power/";

        /// <summary>
        /// The name of the index file used for searching the rating archive.
        /// </summary>
        private const string IndexFileName = "Rating Table Index.xml";

        /// <summary>
        /// The file extention used by individual rating tables.
        /// </summary>
        private const string RatingTableFileExtension = ".bin";

        private bool _disposed;
        private readonly string _fileName;
        private readonly string _password;
        private readonly string _workingFolderPath;
        private C1ZipFile _zipFile;
        private string _controlIndexFileName;
        private string _powerIndexFileName;

        public RatingTableIndex Index { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RatingTableArchive"/> class.
        /// </summary>
        /// <param name="fileName">
        /// Name of the file containing the zipped rating archive.
        /// </param>
        /// <param name="password">
        /// The password used to decrypt the archive.
        /// </param>
        public RatingTableArchive(string fileName, string password)
        {
            _fileName = fileName;
            _password = password;
            // Each instance gets its own randomly named folder under the temp path, so separate
            // archives do not share index files. The folder is not created until Open.
            _workingFolderPath = Path.Combine(Path.GetTempPath(),
                Path.GetRandomFileName());
        }

        /// <summary>
        /// This method deletes any temporary files used.
        /// </summary>
        private void TidyUpTempFiles()
        {
            CheckNotDisposed();

            if ( !string.IsNullOrEmpty(_controlIndexFileName)
                && File.Exists(_controlIndexFileName) )
            {
                File.Delete( _controlIndexFileName );
            }
            if ( !string.IsNullOrEmpty(_powerIndexFileName)
                && File.Exists(_powerIndexFileName) )
            {
                File.Delete( _powerIndexFileName );
            }

            // Directory.Delete without the recursive flag only removes an empty folder, so both
            // index files are deleted before this step.
            if (Directory.Exists(_workingFolderPath))
            {
                Directory.Delete(_workingFolderPath);
            }
        }

        /// <summary>
        /// Checks the archive has not been disposed.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">
        /// Thrown if the archive has been dispoed.
        /// </exception>
        private void CheckNotDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(
                    "Rating table archive object has been disposed");
            }
        }

        /// <summary>
        /// This method is used to open the archive.
        /// </summary>
        public void Open()
        {
            CheckNotDisposed();

            // A missing name, a missing file and a non-zip file all give the same exception. It is
            // thrown before anything is created, so no tidy-up is needed.
            if (string.IsNullOrEmpty(_fileName) || !File.Exists(_fileName)
                || !C1ZipFile.IsZipFile(_fileName))
            {
                throw new FileNotFoundException();
            }

            _zipFile = new C1ZipFile(_fileName);

            try
            {
                _zipFile.Password = _password;

                // Check for critical entries
                if (!_zipFile.Entries.Contains(ControlTableFolderName + IndexFileName)
                    || !_zipFile.Entries.Contains(PowerTableFolderName + IndexFileName))
                {
                    // No, don't even begin to process
                    throw new FileLoadException("Invalid archive structure - index missing");
                }

                // The working folder is created only after the structure check passes.
                // TidyUpTempFiles checks Exists, so it still works if an earlier failure left the
                // folder uncreated.
                Directory.CreateDirectory(_workingFolderPath);

                _controlIndexFileName = Path.Combine(_workingFolderPath,
                    Path.GetRandomFileName());
                _powerIndexFileName = Path.Combine(_workingFolderPath,
                    Path.GetRandomFileName());
        
                // Extract the control and power indexes
                ExtractFileFromZip(ControlTableFolderName + IndexFileName,
                    _controlIndexFileName);
                ExtractFileFromZip(PowerTableFolderName + IndexFileName,
                    _powerIndexFileName);

                if (!File.Exists(_controlIndexFileName) || !File.Exists(_powerIndexFileName))
                {
                    throw new FileNotFoundException(
                        "Failed to extract index from rating archive");
                }

                Index = new RatingTableIndex(_controlIndexFileName);
                Index.Open();
            }
            catch (Exception ex)
            {
                // Any failure after the zip is constructed is wrapped in
                // InvalidOperationException. Temporary files are removed first, and _zipFile is
                // cleared so GetRatingTableFiles reports "Archive not open".
                TidyUpTempFiles();
                _zipFile = null;
                throw new InvalidOperationException("Error opening rating archive", ex);
            }
        }

        /// <summary>
        /// Extracts a file from the zip archive using the specified information.
        /// </summary>
        /// <param name="fileNameInZip">The file name in zip.</param>
        /// <param name="destinationFileName">Name of the destination file.</param>
        private void ExtractFileFromZip(string fileNameInZip, string destinationFileName)
        {
            // The entry name must match exactly, including the folder prefix, and the first match
            // wins.
            foreach(C1ZipEntry entry in _zipFile.Entries)
            {
                if (entry.FileName == fileNameInZip)
                {
                    entry.Extract(destinationFileName);
                    return;
                }
            }

            // In Open and GetRatingTableFiles this becomes the inner exception of an
            // InvalidOperationException.
            throw new FileNotFoundException(
                    "Couldn't find the specified file");
        }

        /// <summary>
        /// Gets the rating table files for the specified drive.
        /// </summary>
        /// <param name="driveModel">
        /// Drive model to find rating table files for.
        /// </param>
        /// <param name="controlTableFileName">
        /// Path and file name to extract control table.
        /// </param>
        /// <param name="powerTableFileName">
        /// Path and file name to extract power table.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if driveModel is null.
        /// </exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the archive hasn't been opened.
        /// </exception>
        public void GetRatingTableFiles(DriveModelEntry driveModel,
            string controlTableFileName, string powerTableFileName)
        {
            CheckNotDisposed();

            if (driveModel == null)
            {
                throw new ArgumentNullException("driveModel");
            }

            if (_zipFile == null)
            {
                throw new InvalidOperationException("Archive not open");
            }

            if (Index == null)
            {
                throw new InvalidOperationException("Incomplete index data");
            }

            try
            {
                // If the index returns "ABC", the entries read are "Control/ABC.bin" and
                // "Power/ABC.bin".
                var ratingFileName = Index.GetRatingTableFileName(driveModel);

                // The control table is extracted first. If the power extraction then fails, the
                // control file already written to the caller's path is left in place.
                ExtractFileFromZip(ControlTableFolderName + ratingFileName
                    + RatingTableFileExtension, controlTableFileName);

                ExtractFileFromZip(PowerTableFolderName + ratingFileName
                    + RatingTableFileExtension, powerTableFileName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to get rating table files",
                    ex);
            }
        }

        /// <summary>
        /// Releases all resources used by this <see cref="RatingTableArchive"/> object.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing after the first successful dispose.
            if (_disposed)
            {
                return;
            }

            TidyUpTempFiles();
            // The flag is set only after the tidy-up, so the CheckNotDisposed call inside
            // TidyUpTempFiles still passes. If the tidy-up throws, the object stays undisposed and
            // the finalizer tries again.
            _disposed = true;
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="RatingTableArchive"/> is reclaimed by garbage collection.
        /// </summary>
        ~RatingTableArchive()
        {
            if (!_disposed)
            {
                try
                {
                    // Dispose runs on the finalizer thread here, so any exception is swallowed.
                    Dispose();
                }
                catch (Exception)
                {
                    // never throw on the finalizer thread: temporary files that cannot be deleted are left
                }
            }
        }
    }
}
