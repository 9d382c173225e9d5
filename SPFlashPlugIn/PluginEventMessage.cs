using System;
using System.Windows.Forms;
using System.Drawing;

namespace SPFlashPlugIn
{
    /// <summary>
    /// Used for SP tool events
    /// </summary>
    public class PluginEventMessage
    {
        /// <summary>
        /// Describes the type of tool message
        /// </summary>
        public enum EventTypes { Information = 0, Warning, Error, Note, Pause, Play, Stop, Synchronise, Complete, Start };
        /// <summary>
        /// Holds a collection of icons relating to the various messages
        /// </summary>
        private static readonly ImageList EventImages;

        /// <summary>
        /// Static constructor
        /// </summary>
        static PluginEventMessage()
        {
            // Create the icon images
            EventImages = new ImageList();
            // Set before any image is added, so every icon is held at 32-bit depth.
            EventImages.ColorDepth = ColorDepth.Depth32Bit;
            // Each image is keyed by its enum member's ToString name, the same key GetEventImage
            // looks up. A member added to EventTypes without a matching Add here makes that lookup
            // return null.
            EventImages.Images.Add(EventTypes.Information.ToString(), Resources.info);
            EventImages.Images.Add(EventTypes.Warning.ToString(), Resources.warning);
            EventImages.Images.Add(EventTypes.Error.ToString(), Resources.error);
            EventImages.Images.Add(EventTypes.Note.ToString(), Resources.NoteHS);
            EventImages.Images.Add(EventTypes.Pause.ToString(), Resources.PauseHS);
            EventImages.Images.Add(EventTypes.Play.ToString(), Resources.PlayHS);
            EventImages.Images.Add(EventTypes.Stop.ToString(), Resources.StopHS);
            EventImages.Images.Add(EventTypes.Synchronise.ToString(), Resources.SychronizeListHS);
            EventImages.Images.Add(EventTypes.Complete.ToString(), Resources.Complete_16);
            // Start has no icon of its own and shares the Play image.
            EventImages.Images.Add(EventTypes.Start.ToString(), Resources.PlayHS);
        }
        /// <summary>
        /// Returns an image for an event type
        /// </summary>
        public static Image GetEventImage(EventTypes type)
        {
            // Keyed by name rather than index, so reordering EventTypes or this list does not
            // change which image comes back.
            return EventImages.Images[type.ToString()];
        }

        /// <summary>
        /// Custom constructor
        /// </summary>
        public PluginEventMessage(EventTypes type, DateTime timeStamp, string description)
            : this()
        {
            EventType = type;
            TimeStamp = timeStamp;
            Description = description;
        }

        /// <summary>
        /// Custom constructor
        /// </summary>
        /// <param name="type">Event type</param>
        /// <param name="description">Message text</param>
        public PluginEventMessage(EventTypes type, string description)
            : this()
        {
            EventType = type;
            // Stamped with local time at construction, not when the message is shown.
            TimeStamp = DateTime.Now;
            Description = description;
        }

        /// <summary>
        /// Default parameterless constructor
        /// </summary>
        public PluginEventMessage()
        {
        }

        #region Properties

        /// <summary>
        /// Gets or sets the event description
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the event type
        /// </summary>
        public EventTypes EventType { get; set; }
        /// <summary>
        /// Gets or sets the time stamp for the event
        /// </summary>
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Gets the image associated with this event
        /// </summary>
        public Image EventImage
        {
            // Looked up on every read from the current EventType, so it follows any later change
            // to EventType.
            get { return GetEventImage(EventType); }
        }

        #endregion
    }
}
