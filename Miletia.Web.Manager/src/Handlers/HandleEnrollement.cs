using System;
using Miletia.Common.Agent;
using Miletia.Common.Enlistment;
using Miletia.Common.Logging;
using Miletia.Common.Serialization;
using Miletia.Dao;
using Miletia.Manager.Engine;
using System.Linq;
using NHibernate;
using Miletia.Dao.Repository.Identity;
using Miletia.Manager.Common.Domain.Identity;

namespace Miletia.Web.Manager.Handlers
{
   /// <summary>
   /// Handles agent enrollment and removal for both agent-identity revisions.
   /// </summary>
   public class HandleEnrollement
   {
      private readonly IDaoContext _daoContext;
      private EnlistmentManager manager;

      public HandleEnrollement( IDaoContext daoContext )
      {
         if( daoContext == null )
         {
            throw new ArgumentNullException();
         }
         _daoContext =  daoContext;
         manager     =  new EnlistmentManager( Global.Instance );
      }

      /// <summary>
      /// This function is called by the web service to process the 'AddAgent' request from a device.
      /// </summary>
      /// <param name="wrapper"></param>
      /// <returns>A wrapper packet containing an enlistment object and the agent ID</returns>
      public Enlistment AddAgent( Wrapper wrapper )
      {
         if( wrapper == null )
            throw new ArgumentNullException( "wrapper" );

         Enlistment result = null;
         // A plain Wrapper is treated as rev-1.
         var extWrapper = wrapper as ExtendedWrapper;
         if( extWrapper == null || extWrapper.AgentIdentity.Revision == "rev-1" )
         {
            result =  AddAgentUsingOldEngine( wrapper.AgentIdentifier, wrapper.Object as AgentInfo );
         }
         else if( extWrapper.AgentIdentity.Revision == "rev-2" )
         {
            // In rev-2, enrollment must always return an Enlistment with a non-empty
            // AgentIdentifier, otherwise an exception is thrown.
            result =  AddAgent( extWrapper.AgentIdentifier, wrapper.Object as AgentInfo );
            if( result == null )
               throw new Exception( "An Enlistment object must be defined using a rev-2 agent identity !" );

            if( result.AgentIdentifier == Guid.Empty )
               throw new Exception( "The AgentIdentifier must be defined using a rev-2 agent identity !" );
         }
         else
         {
            // An unsupported revision returns null.
            Logger.GetLogger( this ).Error("Unable to dispatch wrapper, revision was not supported !");
         }

         return result;
      }

      /// <summary>
      /// This function is called by the web service to process the 'AddAgent' request from a device.
      /// </summary>
      /// <param name="agentIdentifier"></param>
      /// <param name="agentInfo"></param>
      /// <returns>A wrapper packet containing an enlistment object and the agent ID</returns>
      private Enlistment AddAgent( Guid agentIdentifier, AgentInfo agentInfo )
      {
         Enlistment result = null;
         // In rev-2, the identity must already exist before enrollment is attempted.
         var daoNewAgentId =  _daoContext.Create<DaoAgentIdentity>();
         var newAgentId    =  daoNewAgentId.Get( agentIdentifier );
         if( newAgentId == null )
            throw new ObjectNotFoundException( agentIdentifier, typeof(AgentIdentityPoco) );

         // agentInfo must not be null here. Unlike the rev-1 path, it is not checked.
         agentInfo.AgentIdentifier  =  agentIdentifier;
         // If enlisting fails, the agent is taken to be already enrolled, and it gets either a
         // pulse update or an empty Enlistment.
         if( manager.EnlistAgent( _daoContext, agentInfo ))
         {
            result  =  manager.GetEnlistmentObject();
         }
         else
         {
            // In the case of an existing enlisted agent updating its initial information
            int pulseInfo;
            if( manager.EvaluateUnenrolledAgentPulseNeedUpdate( agentInfo, out pulseInfo ))
            {
               result   =  new Enlistment { PulseInfo = pulseInfo };
            }
            else
            {
               result   =  new Enlistment();
            }
         }
         // The identifier is stamped on every outcome, so the rev-2 check in AddAgent passes.
         result.AgentIdentifier = agentIdentifier;

         return result;
      }

      /// <summary>
      /// This function is called by the web service to process the 'AddAgent' request from a device.
      /// </summary>
      /// <param name="agentIdentifier"></param>
      /// <param name="agentInfo"></param>
      /// <returns>A wrapper packet containing an enlistment object and the agent ID</returns>
      private Enlistment AddAgentUsingOldEngine( Guid agentIdentifier, AgentInfo agentInfo )
      {
         Enlistment result = null;
         Logger.GetLogger( this ).Info("Begin execute Handler method AddAgent");

         // Old WS used object AgentInfo
         if( agentInfo != null && agentIdentifier != Guid.Empty )
         {
            agentInfo.AgentIdentifier  =  agentIdentifier;

            // In the case of an existing enlisted agent updating its initial information
            int pulseInfo;
            // The pulse evaluation runs first. A successful enlistment then overwrites its result.
            if( manager.EvaluateUnenrolledAgentPulseNeedUpdate( agentInfo, out pulseInfo ))
            {
               result   =  new Enlistment { PulseInfo = pulseInfo };
            }
            else
            {
               result   =  new Enlistment();
            }

            // Enlist the new agent
            if( manager.EnlistAgent( agentInfo, _daoContext.Transaction, autoAddAgent: false ))
            {
               result   =  manager.GetEnlistmentObject();
            }
         }

         Logger.GetLogger( this ).Info("End execute Handler method AddAgent");
         return result;
      }

      public bool RemoveAgent(Wrapper packet)
      {
         bool result = false;
         Logger.GetLogger( this ).Debug("Begin execute Handler method RemoveAgent");
         if (packet != null && packet.AgentIdentifier != Guid.Empty )
         {
            Guid parsedGuid;
            // A guid sent as a string is accepted and normalised to a Guid.
            if (!(packet.Object is Guid) && packet.Object is string && Guid.TryParse(packet.Object.ToString(), out parsedGuid))
               packet.Object = parsedGuid;

            // A payload that is neither a Guid nor a parseable string returns false.
            if (packet.Object is Guid)
               result = manager.UnlistAgent(packet.AgentIdentifier, (Guid) packet.Object, _daoContext.Transaction);
         }
         Logger.GetLogger( this ).Debug("End execute Handler method RemoveAgent");

         return result;
      }

      public void SetManager(EnlistmentManager enlistmentManager)
      {
         manager = enlistmentManager;
      }
   }
}
