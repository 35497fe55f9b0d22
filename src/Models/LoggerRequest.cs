/*
 * Carries the filters and paging of a log search and the identity of a chat channel user. These
 * are plain string and int properties that nothing here checks or parses.
 */
namespace BackEndTemplate.Models
{
    /// <summary>
    /// Search of one middleware's logs; empty filters are left out, pageNumber starts at 1.
    /// </summary>
    public class LoggerRequest
    {
        public string collectionName { get; set; }
        public string channel { get; set; }
        public string channelUserId { get; set; }
        public string mwFunctionName { get; set; }
        public string bkAPIName { get; set; }
        public string responseStatus { get; set; }
        public string mwResponseStatus { get; set; }
        /// <summary>
        /// The dates arrive as strings, so the code that runs the search must parse them; this
        /// class accepts any text.
        /// </summary>
        public string startDate { get; set; }
        public string endDate { get; set; }
        public string requestId { get; set; }
        public string mwParamterSearch { get; set; }
        /// <summary>
        /// Nothing here stops zero or negative values for pageNumber or pageSize.
        /// </summary>
        public int pageNumber { get; set; }
        public int pageSize { get; set; }
    }

    public class ChannelIdentity
    {
        public string chatBotId { get; set; }
        public string channel { get; set; }
        public string channelUserId { get; set; }
    }
}
