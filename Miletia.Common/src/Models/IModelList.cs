using System.Collections.Generic;

namespace Miletia.Common.Models
{
    /// <summary>
    /// A list of models that is itself a model.
    /// </summary>
    public interface IModelList<T> : IList<T>, IModelCommand where T : IModelCommand
    {
    }
}
