/*
 * Reports one table's connection status within a session, identifying the table by section
 * letters, table number and a direction from the shared DTOs.
 */
using BellaLin.Quavovio.DataConnectorClasses.SharedDTO;

namespace BellaLin.Quavovio.DataConnectorClasses.BcsDTO
{
    public class TableStatusDTO
    {
        public string SessionGuid { get; set; }
        public string SectionLetters { get; set; }
        public int TableNumber { get; set; }
        public TableDirection Direction { get; set; }
        public TableStatus Status { get; set; }

        public override string ToString()
        {
            // Letters and number are joined with no separator, so section "A" table 3 prints
            // "Table A3"; SessionGuid and Direction are left out.
            return $"Table {SectionLetters}{TableNumber} has status '{Status}'.";
        }
        public enum TableStatus
        {
            None = 0, Connected, Disconnected
        }
    }
}
