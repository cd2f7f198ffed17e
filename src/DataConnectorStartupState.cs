namespace BellaLin.Quavovio.DataConnectorClasses
{
    /// <summary>
    /// Process wide signal of whether the database is fully initialized.
    /// </summary>
    public static class DataConnectorStartupState
    {
        /// <summary>
        /// Volatile so readers on other threads see the update without a stale cached value.
        /// </summary>
        public static volatile bool DbReady = false;
    }
}
