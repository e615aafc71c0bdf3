/*
 * Contract for publishing a task to a target Guid, recording acknowledgements for a list of web
 * Guids, and handling command responses.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Command;
using Miletia.Dao;

namespace Miletia.Common.Manager.CustomTaskEngine
{
    public interface ICustomTaskEnginePublisher
    {
        bool Publish(IDaoContext context, Guid id, Task task);

        bool Ack(Guid id, IList<Guid> webGuids);

        bool ProcessResponse(IDaoContext context, Guid identifier, CommandResponse commandResponse);
    }
}
