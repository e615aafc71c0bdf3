/*
 * Dispatches agent command traffic for the manager web service. Each public method checks the type
 * of a Wrapper's Object, then hands it to a TaskProcessEngine, a CommandProcessEngine, the
 * AgentTaskResponseEngine singleton or UpdateEngineManager. GetTasksQueue reads the pulse interval
 * and the ask-for-commands flag according to the wrapper revision, then asks the task engine for
 * the queue. TaskReceiptResponse routes each response by its type and its WebGuid, and responses
 * carrying the all-F WebGuid are logged and accepted without being queued. Both engines are
 * created in the constructor and can be swapped through the two setters, which affects every later
 * call on the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Serialization;
using Miletia.Dao;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Engine;

namespace Miletia.Web.Manager.Handlers
{
   public class HandleCommand
   {
      /// <summary>
      /// Only its Transaction is read; it is passed to the task, command and update engines so
      /// their work runs in the caller's transaction.
      /// </summary>
      private readonly DaoContext _daoContext;
      /// <summary>
      /// Not readonly so SetTaskProcessEngine can replace it after construction.
      /// </summary>
      private TaskProcessEngine taskProcessEngine;
      private CommandProcessEngine commandProcessEngine;

      #region Constructor

      public HandleCommand( DaoContext daoContext )
      {
         _daoContext          =  daoContext;
         commandProcessEngine =  new CommandProcessEngine();
         taskProcessEngine    =  new TaskProcessEngine();
      }

      #endregion Constructor

      /// <summary>
      /// Passes the agent id and the raw HTTP request straight to the task engine, with no checks
      /// here.
      /// </summary>
      public IList<Common.Command.Task> GetRebootAgentTask( Guid agentIdentifier, HttpRequest httpRequest)
      {
         return taskProcessEngine.GetRebootAgentTask( agentIdentifier, httpRequest );
      }

      /// <summary>
      /// True only when Object is a list of Guids whose entries all equal the all-F GUID. An empty
      /// list also gives true, because All over no items is true. Any other object type gives
      /// false.
      /// </summary>
      public bool ProcessRebootAgentAckCommand( Wrapper wrapper )
      {
         var commandGuids  =  wrapper.Object as IList<Guid>;
         if( commandGuids != null )
         {
            return commandGuids.All( x => x == Guid.Parse( "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" ));
         }
         return false;
      }

      /// <summary>
      /// Accepts only a CommandResponse whose WebGuid is the all-F GUID and logs it through the
      /// private overload; anything else returns false without logging.
      /// </summary>
      public bool ProcessRebootAgentSendResponse( Wrapper wrapper )
      {
         var commandResponse  =  wrapper.Object as CommandResponse;
         if(( commandResponse != null ) && ( commandResponse.WebGuid == Guid.Parse( "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" )))
         {
            return ProcessRebootAgentSendResponse( commandResponse );
         }
         return false;
      }

      /// <summary>
      /// Logs the visual response, then logs either the IModelError message as an error or the
      /// LaunchCmdModel message. Other ResponseValue types get no result line. Always returns true,
      /// so callers count the response as accepted even when an error model was logged.
      /// </summary>
      private bool ProcessRebootAgentSendResponse( CommandResponse commandResponse )
      {
         Logger.GetLogger( this ).Info( "Visual response : {0}", commandResponse.VisualResponse );
         var modelError = commandResponse.ResponseValue as IModelError;
         if( modelError != null )
         {
            Logger.GetLogger( this ).Error( "Error : {0}", modelError.Message );

         }
         else
         {
            var launchCmdModel  =  commandResponse.ResponseValue as Common.Models.ApplicationConfiguration.LaunchCmdModel;
            if( launchCmdModel != null )
            {
               Logger.GetLogger( this ).Info( "Result : {0}", launchCmdModel.Message );
            }
         }
         Logger.GetLogger( this ).Info( "Internal command response for RestartAgent received, accept it without add for performing !" );
         return true;
      }

      /// <summary>
      /// Revision "rev-1" expects a WrapperMulti and fixes the pulse interval at 30. "rev-2" reads
      /// optional values from an object array. Any other revision is only logged, and null is
      /// returned.
      /// </summary>
      public IList<Common.Command.Task> GetTasksQueue(Wrapper wrapper)
      {
         if (wrapper == null)
            throw new ArgumentNullException("wrapper");

         IList<Common.Command.Task> agentTasks = null;
         if (wrapper.Revision == "rev-1")
         {
            var packetList = (Wrapper.WrapperMulti) wrapper.Object;
            if ( packetList == null || packetList.Count == 0 )
               throw new InvalidDataException( "The wrapper object does not contains expected data !" );

            // The last packet is the ask-for-commands flag; anything other than a boxed true
            // counts as false.
            var lastPacket = packetList.Last();
            bool askForCommands = lastPacket is bool && (bool)lastPacket;
            // A three-item packet also carries device security and health data, which is queued as
            // a task response before the queue is read.
            if (packetList.Count == 3)
            {
               AddDeviceSecurityAndHealthToResponseQueue(wrapper);
            }

            agentTasks = taskProcessEngine.TaskGetQueue(_daoContext.Transaction, wrapper.AgentIdentifier, 30,
               askForCommands, null, isManager: false);
         }
         else if (wrapper.Revision == "rev-2")
         {
            // Defaults used when a rev-2 agent sends only a bare bool.
            var agentPulseInterval = 30;
            var askForCommands = false;
            bool? onlyProcessNone = null;
            var packetList = wrapper.Object as object[];
            // Needs at least two items: [0] is the pulse interval in seconds (kept at 30 if it is
            // not an int) and [1] is the ask flag. For example, {60, true} gives interval 60,
            // askForCommands true and onlyProcessNone null.
            if ( packetList != null && packetList.Length > 1 )
            {
               agentPulseInterval  =  packetList[0] is int ? (int)packetList[0] : agentPulseInterval;
               askForCommands      =  packetList[1] is bool && (bool)packetList[1];
               Logger.GetLogger( this ).Debug( $"The agent {wrapper.AgentIdentifier} is comming with pulse frequency at {agentPulseInterval}s" );
               // A third item sets onlyProcessNone; a non-bool third item yields false, not null.
               if (packetList.Length == 3)
               {
                  onlyProcessNone = packetList[2] is bool && (bool)packetList[2];
               }
            }
            else if ( wrapper.Object is bool )
            {
               askForCommands = (bool)wrapper.Object;
            }
            else
            {
               // Reached for null, a single-item array, or any object that is neither an array nor
               // a bool.
               throw new Exception( "A GetTasksQueue request must send if agent is processing commands !" );
            }
            agentTasks = taskProcessEngine.TaskGetQueue( _daoContext.Transaction, wrapper.AgentIdentifier, agentPulseInterval, askForCommands, onlyProcessNone, isManager: false );
         }
         else
         {
            Logger.GetLogger( this ).Error("Unable to dispatch wrapper, revision was not supported !");
         }
         return agentTasks;
      }

      /// <summary>
      /// Queues the whole wrapper Object as the response; the response thread is started only when
      /// Add returns true.
      /// </summary>
      private void AddDeviceSecurityAndHealthToResponseQueue(Wrapper wrapper)
      {
         if (wrapper == null)
            throw new ArgumentNullException("wrapper");

         var response = new AgentTaskResponse
         {
            AgentIdentifier = wrapper.AgentIdentifier,
            Response = wrapper.Object
         };

         if (AgentTaskResponseEngine.Instance.Add(response))
         {
            taskProcessEngine.StartTaskResponseThread();
         }
      }

      public bool AckCommands(Wrapper wrapper)
      {
         if (wrapper == null)
            throw new ArgumentNullException("wrapper");

         if ( wrapper.AgentIdentifier == Guid.Empty )
            throw new ArgumentException( "A received response must have a valid AgentIdentifier !" );

         var result = false;
         Logger.GetLogger( this ).Info("Execute Handler method AckCommands");
         var commandGuids = wrapper.Object as IList<Guid>;
         if (commandGuids != null)
         {
            // Both acks always run, since &= on bool evaluates its right side. The result is true
            // only when both engines succeed; a non-list Object skips both and returns false.
            result = Miletia.Manager.Queue.UpdateEngineManager.AckEngine(wrapper.AgentIdentifier, commandGuids);
            result &= commandProcessEngine.ProcessAckCommands( _daoContext.Transaction, wrapper.AgentIdentifier, commandGuids);
         }
         Logger.GetLogger( this ).Info("End of Execution of the handler method AckCommands");

         return result;
      }

      /// <summary>
      /// DeviceStatus is queued for the response thread. A CommandResponse with the all-F WebGuid
      /// and a non-SettingsModel value is logged and accepted. Any other CommandResponse goes first
      /// to UpdateEngineManager.ProcessResponse and is queued only when that returns false. Other
      /// Object types throw InvalidDataException.
      /// </summary>
      public bool TaskReceiptResponse( Wrapper wrapper )
      {
         if (wrapper == null)
            throw new ArgumentNullException("wrapper");

         if ( wrapper.AgentIdentifier == Guid.Empty )
            throw new ArgumentException( "A received response must have a valid AgentIdentifier !" );

         Logger.GetLogger( this ).Info("Execute Handler method TaskReceiptResponse");
         bool resultEngine;
         var deviceStatus = wrapper.Object as Common.Models.DeviceStatus;

         if( deviceStatus != null )
         {
            var response = new AgentTaskResponse
            {
               AgentIdentifier   =  wrapper.AgentIdentifier,
               Response          =  deviceStatus,
            };

            resultEngine =  AgentTaskResponseEngine.Instance.Add( response );
            if( resultEngine )
            {
               taskProcessEngine.StartTaskResponseThread();
            }
         }
         else
         {
            var command = wrapper.Object as CommandResponse;
            if( command != null )
            {
               if (command.WebGuid == Guid.Parse( "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" )
                   && !(command.ResponseValue is Common.Models.Common.SettingsModel))
               {
                  resultEngine = ProcessRebootAgentSendResponse( command );
               }
               else if( Miletia.Manager.Queue.UpdateEngineManager.ProcessResponse( _daoContext, wrapper.AgentIdentifier, command ))
               {
                  // The result is set before the MQTT publish, and exceptions raised while loading
                  // the agent or publishing do not reach the caller or change the result.
                  resultEngine = true;
                  try
                  {
                     Miletia.ManagerMqtt.MqttEngine   mqttEngine =  Miletia.ManagerMqtt.MqttEngine.GetInstance();
                     Miletia.Manager.Common.Domain.Config.AgentPoco daoAgentPoco  =  new Miletia.Dao.Repository.Common.DaoAgent( _daoContext.Transaction ).Get( wrapper.AgentIdentifier );
                     // When DeviceAgentVersion does not parse, agentVersion is null and is passed
                     // on unchanged.
                     System.Version.TryParse( daoAgentPoco.DeviceAgentVersion, out Version agentVersion);
                     mqttEngine.PublishAgentSync( agentVersion, daoAgentPoco.AgentIdentifier, daoAgentPoco.GeneratedHash );
                  }
                  catch (Exception)
                  {
                  }
               }
               else
               {
                  var response = new AgentTaskResponse
                  {
                     AgentIdentifier   =  wrapper.AgentIdentifier,
                     Response          =  command,
                  };
               
                  resultEngine =  AgentTaskResponseEngine.Instance.Add( response );
                  if( resultEngine )
                  {
                     taskProcessEngine.StartTaskResponseThread();
                  }
               }
            }
            else
            {
               throw new InvalidDataException( "The sent object is not supported by the current manager version !" );
            }
         }

         return resultEngine;
      }

      /// <summary>
      /// Replaces the engine used by AckCommands on later calls.
      /// </summary>
      public void SetCommandProcessEngine( CommandProcessEngine commandProcessEngine )
      {
         this.commandProcessEngine = commandProcessEngine;
      }

      /// <summary>
      /// Replaces the engine used for every later queue read and response-thread start.
      /// </summary>
      public void SetTaskProcessEngine( TaskProcessEngine taskProcessEngine )
      {
         this.taskProcessEngine = taskProcessEngine;
      }
   }
}
