// Stand-in for Microsoft.Web.Administration (IIS configuration API), written for this project. IIS is a host
// program that does not exist here: a ServerManager holds no sites and no application pools, so an IIS-backed
// server reports itself unavailable and the manager falls back to its default server. Only the members that
// Miletia.Web.Server.Administration.Iis calls are present.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public SiteCollection Sites { get; } = new SiteCollection();

        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        /// <summary>
        /// There is no IIS configuration to write to, so changes stay in memory.
        /// </summary>
        public void CommitChanges()
        {
        }

        public void Dispose()
        {
        }
    }

    public class SiteCollection : List<Site>
    {
        /// <summary>
        /// The site with this name, or null.
        /// </summary>
        public Site this[string name] => this.FirstOrDefault(x => x.Name == name);
    }

    public class Site
    {
        public string Name { get; set; }

        public List<Application> Applications { get; } = new List<Application>();

        public List<Binding> Bindings { get; } = new List<Binding>();
    }

    public class Application
    {
        public string ApplicationPoolName { get; set; }

        public List<VirtualDirectory> VirtualDirectories { get; } = new List<VirtualDirectory>();
    }

    public class VirtualDirectory
    {
        public string Path { get; set; }

        public string PhysicalPath { get; set; }
    }

    public class Binding
    {
        public string Protocol { get; set; }

        public string Host { get; set; }

        /// <summary>
        /// In the form ip:port:host.
        /// </summary>
        public string BindingInformation { get; set; }

        public IPEndPoint EndPoint { get; set; }

        public byte[] CertificateHash { get; set; }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        /// <summary>
        /// The pool with this name, or null.
        /// </summary>
        public ApplicationPool this[string name] => this.FirstOrDefault(x => x.Name == name);
    }

    public class ApplicationPool
    {
        public string Name { get; set; }

        public ApplicationPoolRecycling Recycling { get; } = new ApplicationPoolRecycling();
    }

    public class ApplicationPoolRecycling
    {
        public ApplicationPoolPeriodicRestart PeriodicRestart { get; } = new ApplicationPoolPeriodicRestart();
    }

    public class ApplicationPoolPeriodicRestart
    {
        /// <summary>
        /// Interval between restarts; zero turns interval restarts off.
        /// </summary>
        public TimeSpan Time { get; set; }

        public ScheduleCollection Schedule { get; } = new ScheduleCollection();
    }

    public class ScheduleCollection : List<Schedule>
    {
        public Schedule Add(TimeSpan time)
        {
            var schedule = new Schedule { Time = time };
            Add(schedule);
            return schedule;
        }
    }

    public class Schedule
    {
        public TimeSpan Time { get; set; }
    }
}
