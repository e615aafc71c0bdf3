/*
 * A saved query request: a name, a description, a target Entity string, and Locked and Viewable
 * flags. It also holds its parts: lists of projections, orders and groupings, plus one criteria
 * tree. The constructor leaves every list and Criteria null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebService
{
    [DataContract(Name = "request")]
    public class RequestPoco : Entity
    {
        #region Properties

        public virtual bool Locked { get; set; }

        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        public virtual string Entity { get; set; }

        public virtual bool Viewable { get; set; }

        public virtual IList<ProjectionPoco> Projections { get; set; }

        public virtual AbstractCriteriaPoco Criteria { get; set; }

        public virtual IList<OrderByPoco> Orders { get; set; }

        public virtual IList<GroupByPoco> Groups { get; set; }

        #endregion

        #region Constructor

        public RequestPoco()
        {
        }

        #endregion
    }


}
