/*
 * Holds paging bounds, namely start offset, page size and row count, plus a static MinimumValue
 * that callers compare bounds against.
 */
namespace Miletia.Dao.Repository
{
	public class RequestLimit
	{
        public int StartResult
        {
            get; set;
        }

        public static int MinimumValue { get; set; }

        public int NumberResults
        {
            get; set;
        }	

        public int CountRows
        {
            get; set;
        }
	}
}
