/*
 * Declares six named states; init is the default value, zero.
 */
namespace Server
{
    public enum states
    {
        /// <summary>
        /// Values run 0 to 5 in this order; reordering renumbers them.
        /// </summary>
        init, canceled, databaseReady, databaseReadyWithExceptions, fault, filesUpdated
    }
}
