using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace RatingTableUpdater
{
    /// <summary>
    /// This class holds a drive model: the values of the index parameters that
    /// identify it, the version of its rating table and the name of its table files.
    /// </summary>
    internal class DriveModelEntry
    {
        /// <summary>
        /// The element name for a drive model entry.
        /// </summary>
        public const string XmlElementName = "DriveModel";

        /// <summary>
        /// The result of comparing a drive's version number with an entry's.
        /// </summary>
        public enum CompareResult
        {
            Older,
            Same,
            Newer
        }

        /// <summary>
        /// Keyed by parameter name as given in the index. Each name holds one value, so a repeated
        /// name keeps the last value set.
        /// </summary>
        private readonly Dictionary<string, int> _parameterValues
            = new Dictionary<string, int>();

        /// <summary>
        /// Gets or sets the version number of the rating table.
        /// </summary>
        /// <value>
        /// The version number.
        /// </value>
        public Version VersionNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name of the rating table files, without folder and extension.
        /// </summary>
        /// <value>
        /// The file name.
        /// </value>
        public string FileName
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets the value of a parameter that identifies the drive model.
        /// </summary>
        /// <param name="name">The parameter name, as in the parameter index.</param>
        /// <param name="value">The parameter value.</param>
        /// <param name="addIfMissing">
        /// True to add the parameter if the entry does not hold it yet.
        /// </param>
        public void SetParameterValue(string name, int value, bool addIfMissing)
        {
            // With addIfMissing false only names already held are updated and unknown names are
            // ignored, so the key set stays as first built.
            if (addIfMissing || _parameterValues.ContainsKey(name))
            {
                _parameterValues[name] = value;
            }
        }

        /// <summary>
        /// Tells whether a drive's parameter values hold every value of this entry.
        /// </summary>
        /// <param name="drive">The drive's values.</param>
        /// <returns>True if the drive is this model.</returns>
        public bool Matches(DriveModelEntry drive)
        {
            // Only this entry's parameters are checked. Extra parameters held by the drive are
            // ignored, so an entry with no parameters matches every drive.
            foreach (var parameter in _parameterValues)
            {
                int value;
                if (!drive._parameterValues.TryGetValue(parameter.Key, out value)
                    || value != parameter.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares a drive's version number with this entry's.
        /// </summary>
        /// <param name="drive">The drive's values.</param>
        /// <returns>Newer if the drive's version is newer than this entry's.</returns>
        public CompareResult CompareVersion(DriveModelEntry drive)
        {
            // Compares drive against entry, not the reverse. Components compare numerically, so
            // drive 1.10 against entry 1.2 is Newer. An undefined component counts lower, so drive
            // 1.2 against entry 1.2.0 is Older. A null entry version also gives Newer.
            var result = drive.VersionNumber.CompareTo(VersionNumber);
            return result > 0 ? CompareResult.Newer
                : result < 0 ? CompareResult.Older : CompareResult.Same;
        }

        /// <summary>
        /// Parses a drive model element:
        /// &lt;DriveModel fileName="..." version="1.2.3.4"&gt;&lt;Parameter name="..." value="..."/&gt;...&lt;/DriveModel&gt;
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>The drive model entry.</returns>
        public static DriveModelEntry Parse(XElement element)
        {
            var fileName = element.Attribute("fileName");
            var version = element.Attribute("version");

            if (fileName == null || version == null)
            {
                throw new System.Xml.XmlException(
                    "The index contents are invalid - drive model entry");
            }

            // Version.Parse throws FormatException or ArgumentException on a malformed version
            // attribute, not XmlException.
            var entry = new DriveModelEntry
            {
                FileName = fileName.Value,
                VersionNumber = Version.Parse(version.Value)
            };

            foreach (var parameter in element.Elements(ParameterEntry.XmlElementName))
            {
                var name = parameter.Attribute("name");
                var value = parameter.Attribute("value");

                if (name == null || value == null)
                {
                    throw new System.Xml.XmlException(
                        "The index contents are invalid - drive model parameter");
                }

                // Invariant culture with NumberStyles.Integer allows surrounding white space and a
                // leading sign. A non-number throws FormatException and a value outside Int32
                // throws OverflowException. A repeated name overwrites the earlier value.
                entry.SetParameterValue(name.Value,
                    int.Parse(value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture),
                    true);
            }

            return entry;
        }
    }
}
