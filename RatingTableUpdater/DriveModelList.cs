using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace RatingTableUpdater
{
    /// <summary>
    /// This class holds the drive models listed in a rating table index.
    /// </summary>
    internal class DriveModelList
    {
        private readonly List<DriveModelEntry> _entries = new List<DriveModelEntry>();

        /// <summary>
        /// Gets the drive model entries.
        /// </summary>
        /// <value>
        /// The entries.
        /// </value>
        public ReadOnlyCollection<DriveModelEntry> Entries
        {
            get
            {
                // This wraps the live list rather than copying it, so callers see the entries but
                // cannot add or remove any.
                return _entries.AsReadOnly();
            }
        }

        /// <summary>
        /// Parses the DriveModels element of a rating table index.
        /// </summary>
        /// <param name="driveModelsElement">The DriveModels element.</param>
        /// <returns>The drive model list.</returns>
        public static DriveModelList Parse(XElement driveModelsElement)
        {
            var list = new DriveModelList();

            // Entries keep document order, which sets matching priority. One malformed entry
            // throws and aborts the whole list.
            foreach (var element in driveModelsElement.Elements(DriveModelEntry.XmlElementName))
            {
                list._entries.Add(DriveModelEntry.Parse(element));
            }

            return list;
        }

        /// <summary>
        /// Finds the first drive model whose parameter values the drive holds.
        /// </summary>
        /// <param name="driveModel">The drive's parameter values and version number.</param>
        /// <param name="compareResult">
        /// The drive's version number compared with the entry found.
        /// </param>
        /// <returns>The entry found, or null if no entry matches.</returns>
        public DriveModelEntry FindByModelParameterValues(DriveModelEntry driveModel,
            out DriveModelEntry.CompareResult compareResult)
        {
            // The first match wins, so an entry with fewer parameters placed earlier hides more
            // specific entries after it.
            foreach (var entry in _entries)
            {
                if (entry.Matches(driveModel))
                {
                    compareResult = entry.CompareVersion(driveModel);
                    return entry;
                }
            }

            // Same is only a placeholder when nothing matches. Callers must check the returned
            // entry for null before using compareResult.
            compareResult = DriveModelEntry.CompareResult.Same;
            return null;
        }
    }
}
