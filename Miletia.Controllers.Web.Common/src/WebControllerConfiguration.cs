/*
 * Gathers the DAO factory, session manager and engines that web controllers depend on into one
 * configuration object. Default takes a fresh unpopulated instance from Empty and hands it to
 * Populate. Populate chains the internal Use* setters, each of which assigns one property and
 * returns the same instance. The session manager and async request engine come from their static
 * Instance properties, the DAO factory is newly constructed, and the Android, MQTT, scheduler and
 * license engines are fetched from the given GlobalCommon through GetEngine. Populate is virtual,
 * so a subclass instance can wire different services.
 */
using Miletia.AndroidDevicesManagement;
using Miletia.Async;
using Miletia.Common.Web;
using Miletia.Dao;
using Miletia.LicenseEngine;
using Miletia.Manager.Common;
using Miletia.ManagerMqtt;
using Miletia.SchedulingEngine;

namespace Miletia.Controllers.Web.Common
{
    public class WebControllerConfiguration
    {
        /// <summary>
        /// Every read creates a new instance whose seven service properties are all null.
        /// </summary>
        internal static WebControllerConfiguration Empty
        {
            get { return new WebControllerConfiguration(); }
        }

        /// <summary>
        /// Every read builds and populates a new instance, including a new DaoFactory, so callers
        /// that read it twice get two separate objects.
        /// </summary>
        public static WebControllerConfiguration Default
        {
            get { return Empty.Populate(GlobalCommon.Instance); }
        }

        public DaoFactory DaoFactory { get; set; }

        public SessionManager SessionManager { get; set; }

        public AsyncRequestEngine AsyncRequestEngine { get; set; }
        public AndroidEngine AndroidEngine { get; set; }
        public MqttEngine MqttEngine { get; set; }
        public Scheduler Scheduler { get; set; }
        public LicenseManager LicenseManager { get; set; }

        /// <summary>
        /// Every Use* setter below follows this pattern: assign one property, then return this so
        /// the calls can chain.
        /// </summary>
        internal WebControllerConfiguration UseDaoFactory(DaoFactory daoFactory)
        {
            DaoFactory = daoFactory;
            return this;
        }

        internal WebControllerConfiguration UseSessionManager(SessionManager sessionManager)
        {
            SessionManager = sessionManager;
            return this;
        }

        internal WebControllerConfiguration UseAsyncRequestEngine(AsyncRequestEngine asyncRequestEngine)
        {
            AsyncRequestEngine = asyncRequestEngine;
            return this;
        }

        internal WebControllerConfiguration UseAndroidEngine(AndroidEngine androidEngine)
        {
            AndroidEngine = androidEngine;
            return this;
        }

        internal WebControllerConfiguration UseMqttEngine(MqttEngine mqttEngine)
        {
            MqttEngine = mqttEngine;
            return this;
        }

        internal WebControllerConfiguration UseScheduler(Scheduler scheduler)
        {
            Scheduler = scheduler;
            return this;
        }

        internal WebControllerConfiguration UseLicenseManager(LicenseManager licenseManager)
        {
            LicenseManager = licenseManager;
            return this;
        }

        /// <summary>
        /// Overwrites all seven properties on this instance and returns the same instance, so it
        /// also replaces values that were set before.
        /// </summary>
        public virtual WebControllerConfiguration Populate(GlobalCommon globalCommon)
        {
            return UseDaoFactory(new DaoFactory())
                .UseSessionManager(SessionManager.Instance)
                .UseAsyncRequestEngine(AsyncRequestEngine.Instance)
                .UseAndroidEngine(globalCommon.GetEngine<AndroidEngine>())
                .UseMqttEngine(globalCommon.GetEngine<MqttEngine>())
                .UseScheduler(globalCommon.GetEngine<Scheduler>())
                .UseLicenseManager(globalCommon.GetEngine<LicenseManager>());
        }
    }
}
