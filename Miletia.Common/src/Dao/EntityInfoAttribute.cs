using System;

namespace Miletia.Common.Dao
{
    /// <summary>
    /// Names the local database collection an entity is stored in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EntityInfoAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
