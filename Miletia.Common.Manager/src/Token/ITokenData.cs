/*
 * Describes a disposable token with a Guid, creation date, owner and payload; the generic form
 * gives the payload a type.
 */
using System;

namespace Miletia.Common.Manager.Token
{
    public interface ITokenData : IDisposable
    {
        Guid Token { get; }
        DateTime CreationDate { get; }
        string Owner { get; }
        object Data { get; }
    }

    public interface ITokenData<out T> : ITokenData
    {
        /// <summary>
        /// Hides the untyped Data with a typed one; the out parameter makes the interface
        /// covariant.
        /// </summary>
        new T Data { get; }
    }
}
