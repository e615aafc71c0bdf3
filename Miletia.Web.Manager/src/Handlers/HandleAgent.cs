using System;
using System.IO;
using System.Linq;
using Miletia.Common.Actions;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Serialization;
using Miletia.Dao;
using Miletia.Manager.Engine;

namespace Miletia.Web.Manager.Handlers
{
   /// <summary>
   /// Answers the hello and goodbye of an agent through the agent process engine.
   /// </summary>
   public class HandleAgent
   {
      private readonly DaoContext _daoContext;
      private AgentProcessEngine agentProcessEngine;

      public HandleAgent( DaoContext daoContext )
      {
         _daoContext          =  daoContext;
         agentProcessEngine   =  new AgentProcessEngine();
      }

      /// <summary>
      /// In rev-1 the packet is a WrapperMulti whose first item is the AgentInfo and the rest the
      /// hello data; in rev-2 the payload is the AgentInfo itself.
      /// </summary>
      public HelloResult AgentSayHello( Wrapper wrapper )
      {
         if( wrapper == null )
            throw new ArgumentNullException( "wrapper" );

         HelloResult result = null;
         if( wrapper.Revision == "rev-1" )
         {
            var packetList = wrapper.Object as Wrapper.WrapperMulti;
            if( packetList == null || packetList.Count == 0 )
               throw new InvalidDataException( "The wrapper object does not contains expected data !" );

            result = agentProcessEngine.AgentSayHello( _daoContext.Transaction, wrapper.AgentIdentifier, packetList[0] as AgentInfo, packetList.Skip( 1 ).ToList() );
         }
         else if( wrapper.Revision == "rev-2" )
         {
            result = agentProcessEngine.AgentSayHello( _daoContext, wrapper.AgentIdentifier, wrapper.Object as AgentInfo );
         }
         else
         {
            Logger.GetLogger( this ).Error( "Unable to dispatch wrapper, revision was not supported !" );
         }

         return result;
      }

      /// <summary>
      /// The agent stops: it is marked offline and its secure remote connection is closed.
      /// </summary>
      public bool AgentSayGoodbye( Wrapper wrapper )
      {
         if( wrapper == null )
            throw new ArgumentNullException( "wrapper" );

         Logger.GetLogger( this ).Info( "Agent {0} says goodbye : {1}", wrapper.AgentIdentifier, wrapper.Object );
         return agentProcessEngine.SetAgentOffline( _daoContext, wrapper.AgentIdentifier );
      }

      public void SetAgentProcessEngine( AgentProcessEngine agentProcessEngine )
      {
         this.agentProcessEngine = agentProcessEngine;
      }
   }
}
