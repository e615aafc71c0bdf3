/*
 * Forwards an agent's monitoring command response to a TaskMonitoringEngine, which is built on
 * each call over the held DAO context.
 */
using System;
using Miletia.Dao;
using Miletia.Manager.Engine;
using Miletia.Common.Serialization;
using Miletia.Common.Command;

namespace Miletia.Web.Manager.Handlers
{
    class HandleMonitoring
    {
        private readonly DaoContext _daoContext;

        public HandleMonitoring(DaoContext daoContext)
        {
            _daoContext =  daoContext;
        }

        public bool MonitoringReceiptResponse( Wrapper packet )
        {
            if( packet == null )
               throw new ArgumentNullException( "packet" );

         // An Object that is not a CommandResponse is passed on as null.
         return new TaskMonitoringEngine( _daoContext ).MonitoringReceiptResponse( packet.AgentIdentifier, packet.Object as CommandResponse );
        }
    }
}
