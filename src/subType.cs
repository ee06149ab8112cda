/*
 * Enumerates five server subtypes with explicit values one through five.
 */
namespace OCSConnector
{
    /// <summary>
    /// No member is zero, so default(subType) matches no named value.
    /// </summary>
    internal enum subType
    {
        LCS_2005 = 1,
        OCS_2007_R1 = 2,
        OCS_2007_R2 = 3,
        MS_LYNC_2010 = 4,
        MS_LYNC_2013 = 5,
    }
}
