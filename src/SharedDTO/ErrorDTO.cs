/*
 * Carries one error for a session as a number and message text.
 */
namespace BellaLin.Quavovio.DataConnectorClasses.SharedDTO {
    public class ErrorDTO {
        public string SessionGuid { get; set; }

        public int ErrorNumber { get; set; }

        public string Message { get; set; }
    }
}
