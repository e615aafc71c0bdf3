/*
 * Maps controller GUIDs to the controller that checks and renders a command. One shared instance
 * is built through Instance, and construction scans the loaded assemblies to record each type
 * assignable to IControllerCommand in a static table keyed by its Type.GUID. GetController creates
 * at most one controller object per GUID on first use and reuses it afterwards. CheckCommand and
 * GetView route a command to that controller, doing nothing or returning null when none is
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Controllers.Web.Common;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Engine
{
    public sealed class ControllerEngine : IControllerEngine
    {
        #region attributes

        /// <summary>
        /// Guards the instance creation, the rescans and every read or write of the two caches in
        /// GetController.
        /// </summary>
        private static readonly Object lockInstance = new Object();

        /// <summary>
        /// Static, so it outlives any single construction: every constructor run adds to this same
        /// table, including the runs made by Instance whose objects are not kept.
        /// </summary>
        private static readonly IDictionary<Guid, Type> cacheTypes = new Dictionary<Guid, Type>();

        #endregion

        #region private methods

        private static ControllerEngine instance;

        /// <summary>
        /// After the first build, any call made while fewer than 10 controller types are cached
        /// rescans the assemblies under the lock. The existing instance and its controller cache
        /// are kept.
        /// </summary>
        public static ControllerEngine Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockInstance)
                    {
                        if (instance == null)
                        {
                            instance = new ControllerEngine();
                        }
                    }
                }
                else if (cacheTypes.Count < 10)
                {
                    lock (lockInstance)
                    {
                        // The new object is not stored; it is created only for the constructor's
                        // effect on cacheTypes.
                        new ControllerEngine();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Per-instance cache of controller objects; entries are created lazily by GetController
        /// and never removed.
        /// </summary>
        private readonly IDictionary<Guid, IControllerCommand> cacheControllers = new Dictionary<Guid, IControllerCommand>();

        #endregion

        #region private constructors

        /// <summary>
        /// constructor of ControllerEngine.
        /// </summary>
        private ControllerEngine()
        {
            List<Type> types = new List<Type>();
            // Assemblies loaded after a scan are picked up only by a later rescan; an assembly
            // whose GetTypes throws is skipped as a whole.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    foreach (Type type in asm.GetTypes())
                    {
                        // IsAssignableFrom also matches the IControllerCommand interface itself
                        // and any abstract implementation, so those types are recorded too.
                        if (typeof(IControllerCommand).IsAssignableFrom(type))
                        {
                            types.Add(type);
                        }
                    }
                }
                catch (Exception) { }
            }

            foreach (var item in types)
            {
                // The first type seen for a GUID wins; later ones, including types already
                // recorded by an earlier scan, are logged as duplicates.
                if (!cacheTypes.ContainsKey(item.GUID))
                {
                    cacheTypes.Add(item.GUID, item);
                }
                else
                {
                    Logger.GetLogger(this).Error("The GUID {0} for type {1} is already used by another Controller GUID type", item.GUID, item.FullName);
                }
            }
        }

        private IControllerCommand GetController(Guid controllerGuid)
        {
            IControllerCommand ret = null;

            lock (lockInstance)
            {
                if (cacheTypes.ContainsKey(controllerGuid))
                {
                    if (!cacheControllers.ContainsKey(controllerGuid))
                    {
                        // Created with the type's parameterless constructor on the first request
                        // for this GUID.
                        ret = Activator.CreateInstance(cacheTypes[controllerGuid]) as IControllerCommand;
                        cacheControllers.Add(controllerGuid, ret);
                    }
                    else
                    {
                        ret = cacheControllers[controllerGuid];
                    }
                }
            }

            return ret;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Check the format of a command
        /// </summary>
        /// <param name="commandResponse"></param>
        public void CheckCommand(ICommand<IModelCommand> command, Guid webGuid, CommandResponsePoco commandResponse)
        {
            // The controller is chosen from the response's BinaryCommand, not from the command
            // argument; an unknown GUID turns the check into a no-op.
            Guid controllerGuid = commandResponse.Command.BinaryCommand.ControllerGuid;

            IControllerCommand controller = GetController(controllerGuid);
            if (controller != null)
            {
                controller.CheckCommand(command, webGuid, commandResponse);
            }
        }

        public string GetView(ICommand command)
        {
            Guid controllerGuid = command.ControllerGuid;

            IControllerCommand controller = GetController(controllerGuid);
            if (controller != null)
            {
                return controller.GetView(command);
            }

            return null;
        }

        #endregion
    }
}
