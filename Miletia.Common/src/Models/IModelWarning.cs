/*
 * Two serializable warning results share the same message fields and implement the empty
 * IModelWarning marker, so callers can tell them apart only by their concrete type.
 */
using System;

namespace Miletia.Common.Models
{
    [Serializable]
    public class ModelWarning : IModelWarning
    {
        #region Implements IModelWarning

        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        #endregion
    }

    [Serializable]
    public class ModelNotExecuted : IModelWarning
    {
        #region Implements IModelWarning

        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        #endregion
    }

    /// <summary>
    /// Result telling the command was not fully carried out.
    /// </summary>
    public interface IModelWarning : IModel
    {
    }
}
