/*
 * Destinations that LogHelper.Log can be told to write an audit entry to.
 */
namespace BackEndTemplate.Logger
{
    public enum LogTarget
    {
        File = 0,
        Database = 1,
        MongoDB = 2,
        EventLog = 3
    }
}
