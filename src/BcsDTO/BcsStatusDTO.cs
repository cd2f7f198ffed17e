/*
 * Holds the name, guid, status and message of one BCS session, and formats them as a single
 * readable line.
 */
using System;

namespace BellaLin.Quavovio.DataConnectorClasses.BcsDTO
{
    public class BcsStatusDTO
    {
        public string SessionName { get; set; }
        public string Guid { get; set; }
        public BcsStatus Status { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            // Null properties print as empty text here, and the message is quoted and followed by
            // a trailing space.
            return $"Session '{SessionName}' ({Guid}) has status '{Status}' with message: '{Message}' ";
        }

        public enum BcsStatus
        {
            /// <summary>
            /// None is explicitly zero, so Status reads None until it is set.
            /// </summary>
            None = 0, Started, Completed, Stopped, Error
        }
    }
}
