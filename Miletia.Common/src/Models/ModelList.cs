/*
 * Two list types that also act as command results. The generic ModelList<T> accepts only
 * IModelCommand elements, and the non-generic one holds IModelCommand directly; both add message
 * fields to plain List behavior. The copying constructors call AddRange, so a null collection
 * throws.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Common.Models
{
    [Serializable]
    public class ModelList<T> : List<T>, IModelList<T> where T : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public ModelList()
        {
        }

        public ModelList(IEnumerable<T> collection)
        {
            AddRange(collection);
        }
    }

    [Serializable]
    public class ModelList : List<IModelCommand>, IModelList<IModelCommand>
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public ModelList()
        {
        }

        public ModelList(IEnumerable<IModelCommand> collection)
        {
            AddRange(collection);
        }
    }
}
