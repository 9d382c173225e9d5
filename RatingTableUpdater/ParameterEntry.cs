using System.Xml.Linq;
using System;
using System.Globalization;

namespace RatingTableUpdater
{
    /// <summary>
    /// One "Parameter" element of the index, read from its name, menu and param attributes.
    /// </summary>
    internal class ParameterEntry
    {
        /// <summary>
        /// The element name for a parameter entry.
        /// </summary>
        public const string XmlElementName = "Parameter";

        /// <summary>
        /// The element name for the parameter name attribute.
        /// </summary>
        private static readonly XName NameAttributeName = XName.Get("name");

        /// <summary>
        /// The element name for the menu number attribute.
        /// </summary>
        private static readonly XName MenuAttributeName = XName.Get("menu");

        /// <summary>
        /// The element name for the parameter number attribute.
        /// </summary>
        private static readonly XName ParameterAttributeName = XName.Get("param");

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the menu.
        /// </summary>
        /// <value>
        /// The menu.
        /// </value>
        public int Menu
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the parameter.
        /// </summary>
        /// <value>
        /// The parameter.
        /// </value>
        public int Parameter
        {
            get;
            set;
        }

        /// <summary>
        /// Parses the specified element for a parameter entry.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static ParameterEntry Parse(XElement element)
        {
            // A null or differently named element gives null rather than an error, so callers can
            // pass any element. The name match uses no namespace.
            if (element == null || element.Name != XName.Get(XmlElementName))
            {
                return null;
            }

            var name = element.Attribute(NameAttributeName);
            var menu = element.Attribute(MenuAttributeName);
            var parameter = element.Attribute(ParameterAttributeName);

            // All three attributes are required. A missing one throws, but an empty name is
            // accepted.
            if (name == null || menu == null || parameter == null)
            {
                throw new System.Xml.XmlException(
                    "The index contents are invalid - parameter entry");
            }

            // Invariant culture with NumberStyles.Integer allows surrounding whitespace and a
            // sign, such as " -3 ". Non-numeric text throws FormatException and out-of-range text
            // throws OverflowException, not XmlException.
            return new ParameterEntry
            {
                Menu =
                    int.Parse(menu.Value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture),
                Parameter =
                    int.Parse(parameter.Value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture),
                Name = name.Value
            };
        }
    }
}
