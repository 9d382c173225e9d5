using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml;

namespace RatingTableUpdater
{
    /// <summary>
    /// This class is used to hold an index for the rating tables.
    /// </summary>
    internal class RatingTableIndex
    {
        /// <summary>
        /// The element name for a rating table element.
        /// </summary>
        public const string RatingTableElementName = "RatingTableArchive";

        /// <summary>
        /// The root, the drive model list, the parameter index and the version entry are located by
        /// these names, with no XML namespace.
        /// </summary>
        private const string ParameterIndexElementName = "ParameterIndex";

        private const string VersionNumberParameterIndexEntryName =
            "VersionNumberParameter";

        private readonly string _fileName;

        /// <summary>
        /// Keyed by parameter name, so names in the parameter index must be unique and non-null.
        /// </summary>
        private readonly Dictionary<string, ParameterEntry> _driveParameterMap
            = new Dictionary<string, ParameterEntry>();

        private DriveModelList _driveModelList;

        /// <summary>
        /// Gets the drive models.
        /// </summary>
        /// <value>
        /// The drive models.
        /// </value>
        public DriveModelList DriveModels 
        {
            get
            {
                return _driveModelList;
            }
        }

        /// <summary>
        /// Gets the version number parameter.
        /// </summary>
        /// <value>
        /// The version number parameter.
        /// </value>
        public ParameterEntry VersionNumberParameter 
        { 
            get;
            private set;   
        }

        /// <summary>
        /// Gets the parameter map.
        /// </summary>
        /// <value>
        /// The parameter map.
        /// </value>
        public ReadOnlyCollection<ParameterEntry> ParameterMap
        {
            get
            {
                // Returns a new copy on every call, so callers get a snapshot. Dictionary does not
                // define the enumeration order, so it need not follow the file.
                return _driveParameterMap.Values.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RatingTableIndex"/> class.
        /// </summary>
        /// <param name="fileName">
        /// Name of the file storing the index of rating tables.
        /// </param>
        public RatingTableIndex(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Opens the index enabling the rating table to be checked for
        /// applicability (user archive) or extracted (product files).
        /// </summary>
        public void Open()
        {
            // Call Open only once per instance. The parameter map is never cleared, so a second
            // call throws ArgumentException at the first repeated name.
            if (string.IsNullOrEmpty(_fileName) || !File.Exists(_fileName))
            {
                throw new FileNotFoundException("Index file not found");
            }

            try
            {
                // Load the XDocument from file
                XDocument xDoc;
                // Ignoring DTDs and clearing the resolver stops the reader from loading or
                // expanding any document type definition or external resource named in the file.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null
                };
                using (var reader = XmlReader.Create(_fileName, settings))
                {
                    xDoc = XDocument.Load(reader);
                }

                // The root must be exactly "RatingTableArchive" with no namespace. A namespaced
                // root of the same local name is rejected.
                if (xDoc.Root == null || xDoc.Root.Name != XName.Get(RatingTableElementName))
                {
                    throw new System.Xml.XmlException(
                        "Index contents are invalid - not a rating archive");
                }

                // Load the drive models element
                var driveModelsElement = xDoc.Root.Element("DriveModels");
                if (driveModelsElement == null)
                {
                    throw new System.Xml.XmlException(
                        "Index contents are invalid - drive models");
                }

                // The model list is stored before the later checks run. If a later step throws,
                // the instance is left with models and a partly filled parameter map.
                _driveModelList = DriveModelList.Parse(driveModelsElement);

                // Load the parameter index
                var parameterIndex = xDoc.Root.Element(ParameterIndexElementName);

                if (parameterIndex == null)
                {
                    throw new System.Xml.XmlException(
                        "The index contents are invalid - parameter list");
                }

                foreach (var parameterElement in parameterIndex.Elements(XName.Get(
                    ParameterEntry.XmlElementName)))
                {
                    var entry = ParameterEntry.Parse(parameterElement);
                    // Add throws ArgumentException on a duplicate name and ArgumentNullException
                    // on a null one.
                    _driveParameterMap.Add(entry.Name, entry);
                }

                // The version entry is a direct child of the root, not of the ParameterIndex
                // element.
                var versionNumberParameter = xDoc.Root.Element(VersionNumberParameterIndexEntryName);

                if (versionNumberParameter == null)
                {
                    throw new System.Xml.XmlException(
                        "The index contents are invalid - version element");
                }

                var menu = versionNumberParameter.Attribute("menu");
                var parameter = versionNumberParameter.Attribute("param");

                if (menu == null || parameter == null)
                {
                    throw new System.Xml.XmlException(
                        "The index contents are invalid - version parameter entry");
                }

                // Both attributes must be plain integers within Int32 range. Leading and trailing
                // white space and a leading sign are accepted. Anything else throws
                // FormatException or OverflowException.
                VersionNumberParameter = new ParameterEntry
                {
                    Menu =
                        int.Parse(menu.Value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture),
                    Parameter =
                        int.Parse(parameter.Value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture)
                };
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This method searches the rating table index for a matching rating
        /// table file name.
        /// </summary>
        /// <param name="driveModel">
        /// The drive model to get rating table for.
        /// </param>
        /// <returns>
        /// The rating table file name.
        /// </returns>
        public string GetRatingTableFileName(
            DriveModelEntry driveModel)
        {
            if (driveModel == null)
            {
                throw new ArgumentNullException("driveModel");
            }

            DriveModelEntry.CompareResult compareResult;

            // Requires Open to have succeeded first. Before that the model list is null.
            var matchingModelEntry = _driveModelList.FindByModelParameterValues(
                driveModel, out compareResult);

            if (matchingModelEntry == null)
            {
                throw new FileNotFoundException("No matching drive rating was found");
            }

            // A match reported as Newer is refused rather than returned. Per the message, that
            // means the archive table is older than the drive's current one.
            if (compareResult == DriveModelEntry.CompareResult.Newer)
            {
                throw new InvalidOperationException(
                    "The rating table is older than the current one");
            }

            return matchingModelEntry.FileName;
        }
    }
}
