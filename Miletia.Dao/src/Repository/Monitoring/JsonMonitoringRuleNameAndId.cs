/*
 * Carries one row of a raw SQL result; NHibernate's alias-to-bean transformer fills each property
 * from the selected column with the same name.
 */
namespace Miletia.Dao.Repository.Monitoring
{
    using System.Linq.Expressions;
    using System.Web;
    using Miletia.Manager.Common.Domain.Monitoring;
    using Miletia.Manager.Common.Domain.WebManager;

    public class JsonMonitoringRuleNameAndId
    {
        /// <summary>
        /// Renaming any of these properties breaks that mapping unless the matching column name in
        /// the query changes too.
        /// </summary>
        public string Name { get; set; }
        public int Id { get; set; }
        public int TypeAlert { get; set; }
    }
}
