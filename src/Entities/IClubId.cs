namespace BellaLin.Quavovio.DataConnectorClasses.Entities
{
    /// <summary>
    /// Implemented by every entity that carries the organization's club id.
    /// </summary>
    public interface IClubId
    {
        /// <summary>
        /// Settable, so code can assign the club id knowing only this interface.
        /// </summary>
        string ClubId { get; set; }
    }
}
