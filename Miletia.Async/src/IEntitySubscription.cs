/*
 * Entity subscription contract whose check returns a Boolean result.
 */
using System;

namespace Miletia.Async
{
    internal interface IEntitySubscription
    {
        Boolean Check();
    }
}
