/*
 * Obsolete notification record that converts itself into a NotificationPoco. Update maps four
 * play-policy notification kinds to trigger types and targets the agent id. It also carries over
 * the creation date and policy id; any other kind yields null.
 */
using System;
using System.Runtime.Serialization;
using Miletia.Common.Update;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.WebManager
{
    [DataContract(Name = "notificationSystem")]
    [Obsolete]
    public class NotificationSystemPoco : Entity, IUpdatablePoco
    {
        #region members

        public virtual DateTime CreateDate { get; set; }

        public virtual TypeNotif Type { get; set; }

        public virtual CategoryNotif Category { get; set; }

        public virtual int Agent_Id { get; set; }

        public virtual int Task_Id { get; set; }

        public virtual int Incident_Id { get; set; }

        public virtual int Policy_Id { get; set; }

        /// <summary>
        /// Returns the new NotificationPoco through the IUpdatedPoco interface, so callers must
        /// handle a null result for unmapped types.
        /// </summary>
        public virtual IUpdatedPoco Update()
        {
            NotificationPoco ret = null;
            // Mapping: PlayPolicy_Change to ChangeInGroup, PlayPolicy_Enrolled to
            // DeviceEnrollment, PlayPolicy_InGroup to OnLoginGroup, PlayPolicy_Hello to OnHello.
            switch (Type)
            {
                case TypeNotif.PlayPolicy_Change:
                        ret = new NotificationPoco()
                        {
                            TargetId = Agent_Id,
                            Type = Miletia.Common.AutomaticPolicies.TriggerType.ChangeInGroup
                        };
                        break;
                case TypeNotif.PlayPolicy_Enrolled:
                        ret = new NotificationPoco()
                        {
                            TargetId = Agent_Id,
                            Type = Miletia.Common.AutomaticPolicies.TriggerType.DeviceEnrollment
                        };
                        break;
                case TypeNotif.PlayPolicy_InGroup:

                        ret = new NotificationPoco()
                        {
                            TargetId = Agent_Id,
                            Type = Miletia.Common.AutomaticPolicies.TriggerType.OnLoginGroup
                        };
                        break;
                case TypeNotif.PlayPolicy_Hello:

                        ret = new NotificationPoco()
                        {
                            TargetId = Agent_Id,
                            Type = Miletia.Common.AutomaticPolicies.TriggerType.OnHello
                        };
                        break;
            }
            // Shared fields are set once, only when a case matched. Category, Task_Id and
            // Incident_Id are not carried over. Example: Type PlayPolicy_Hello, Agent_Id 12 and
            // Policy_Id 3 give TargetId 12, Type OnHello and RecipeId 3.
            if (ret != null)
            {
                ret.CreationDate = CreateDate;
                ret.RecipeId = Policy_Id;
            }
            return ret;
        }

        #endregion
    }
}
