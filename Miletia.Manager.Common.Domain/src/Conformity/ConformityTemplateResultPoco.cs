/*
 * Records whether one agent complies with one conformity template, with Compliant left null when
 * no verdict is set. Equality and hashing use only TemplateId and AgentId, so two results for the
 * same pair match whatever their Compliant values or entity ids.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Conformity
{
    public class ConformityTemplateResultPoco : Entity, IEquatable<ConformityTemplateResultPoco>
    {
        public virtual int TemplateId { get; set; }
        public virtual int AgentId { get; set; }
        public virtual bool? Compliant { get; set; }

        public virtual bool Equals(ConformityTemplateResultPoco other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return TemplateId == other.TemplateId 
                && AgentId == other.AgentId;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Compares runtime types, so through this override an instance only equals one of the
            // very same class.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((ConformityTemplateResultPoco)obj);
        }

        public override int GetHashCode()
        {
            // Example: TemplateId 2 and AgentId 5 give (2 * 397) ^ 5 = 794 ^ 5 = 799.
            return TemplateId * 397 ^ AgentId;
        }
    }
}
