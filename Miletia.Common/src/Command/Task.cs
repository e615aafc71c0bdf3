/*
 * Serializable, named group of commands stamped with its creation time.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    [Serializable]
    public class Task
    {
        public virtual int Id { get; set; }

        /// <summary>task name</summary>
        public virtual string TaskName { get; set; }

        /// <summary>list of the commands</summary>
        public virtual List<ICommand<IModelCommand>> Commands { get; set; }

        /// <summary>date of the creation</summary>
        public virtual DateTime Date { get; set; }

        public Task()
        {
            this.Commands = new List<ICommand<IModelCommand>>();
            // The default name embeds the local time in the current culture's format; name and
            // Date come from two separate DateTime.Now reads, so they may differ slightly.
            this.TaskName = "Task: " + DateTime.Now.ToString();
            this.Date = DateTime.Now;
        }

        /// <summary>
        /// Chains to the parameterless constructor so that the list exists before the command is
        /// added.
        /// </summary>
        public Task(ICommand<IModelCommand> command) : this()
        {
            this.Commands.Add(command);
        }
    }
}
