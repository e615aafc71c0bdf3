/*
 * Turns sound card report column names into NHibernate projections over CardSoundPoco. GetProperty
 * handles Description, Manufacturer, Model, Serial and State, one helper each. A helper reads
 * through rootPoco when T is CardSoundPoco and otherwise through the alias sound, which only
 * resolves if the query has joined CardSoundPoco under that name. The sub-builder, property and
 * join hooks are all empty.
 */
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.Card;
using Miletia.ReportingEngine;

namespace Miletia.ReportingEngine.Builders.Inventory
{
    public class QueryBuilderSound : QueryBuilder<CardSoundPoco>
    {
        public QueryBuilderSound(ISession session) : base(session)
        {
        }

        /// <summary>
        /// No nested builders or extra properties are registered, here or in InitializeProperties.
        /// </summary>
        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
        }

        /// <summary>
        /// Exact, case-sensitive match. Any other name returns null, even one another device
        /// builder supports, such as Port.
        /// </summary>
        protected override IProjection GetProperty<T>(string property)
        {
            IProjection projection = null;

            switch (property)
            {
                case "Description":
                    projection = GetDescriptionProjection<T>();
                    break;
                case "Manufacturer":
                    projection = GetManufacturerProjection<T>();
                    break;
                case "Model":
                    projection = GetModelProjection<T>();
                    break;
                case "Serial":
                    projection = GetSerialProjection<T>();
                    break;
                case "State":
                    projection = GetStateProjection<T>();
                    break;
            }

            return projection;
        }

        private IProjection GetDescriptionProjection<T>()
        {
            // The variable stays null and is only parsed, never dereferenced: NHibernate reads its
            // name as the alias, producing the path sound.Description. The four helpers after this
            // one follow the same shape.
            CardSoundPoco sound = null;
            if (typeof(T) == typeof(CardSoundPoco))
            {
                return Projections.Property<T>(x => rootPoco.Description);
            }
            return Projections.Property<T>(x => sound.Description);
        }

        private IProjection GetManufacturerProjection<T>()
        {
            CardSoundPoco sound = null;
            if (typeof(T) == typeof(CardSoundPoco))
            {
                return Projections.Property<T>(x => rootPoco.Manufacturer);
            }
            return Projections.Property<T>(x => sound.Manufacturer);
        }

        private IProjection GetModelProjection<T>()
        {
            CardSoundPoco sound = null;
            if (typeof(T) == typeof(CardSoundPoco))
            {
                return Projections.Property<T>(x => rootPoco.Model);
            }
            return Projections.Property<T>(x => sound.Model);
        }

        private IProjection GetSerialProjection<T>()
        {
            CardSoundPoco sound = null;
            if (typeof(T) == typeof(CardSoundPoco))
            {
                return Projections.Property<T>(x => rootPoco.Serial);
            }
            return Projections.Property<T>(x => sound.Serial);
        }

        private IProjection GetStateProjection<T>()
        {
            CardSoundPoco sound = null;
            if (typeof(T) == typeof(CardSoundPoco))
            {
                return Projections.Property<T>(x => rootPoco.State);
            }
            return Projections.Property<T>(x => sound.State);
        }

        /// <summary>
        /// Adds no join, so for a T other than CardSoundPoco the sound alias must already come from
        /// the query.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
