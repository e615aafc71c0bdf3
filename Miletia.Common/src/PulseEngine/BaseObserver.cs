/*
 * Gives pulse observers a common Tick that runs the derived class's ExecutionMethod delegate,
 * calls OnTickSuccess or OnTickFailure according to its result, and logs exceptions through
 * ExceptionCatched. IsAvailable is false while a tick runs and becomes true again afterwards, even
 * when the delegate throws. The GetRatio helpers let derived classes implement Ratio: they cache a
 * positive value in RatioValue, taken first from app settings and then from a default, and never
 * leave it at zero or below.
 */
using System;
using Miletia.Common.Logging;
using Miletia.Engine.Pulse;

namespace Miletia.Common.PulseEngine
{
    /// <summary>
    ///     Observer faisant office de base pour les autres modules
    /// </summary>
    public abstract class BaseObserver : IPulseObserver
    {
        /// <summary>
        ///     Delegue pour l'execution basic du pulse
        /// </summary>
        /// <returns></returns>
        public delegate Boolean ExecutePulse();

        /// <summary>
        /// Delegate for the Execution
        /// </summary>
        protected abstract ExecutePulse ExecutionMethod
        {
            get;
        }

        /// <summary>
        /// Determine the availability of an Observer
        /// </summary>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// Pour recupérer le ratio générique de l'observer
        /// </summary>
        public abstract int Ratio { get; set; }

        /// <summary>
        /// Value temp for Ratio
        /// </summary>
        protected int RatioValue { get; set; }

        protected BaseObserver()
        {
            IsAvailable = true;
            // -1 marks the ratio as not yet resolved, because GetRatio treats any value of zero or
            // less as unset.
            RatioValue = -1;
        }

        /// <summary>
        /// Get Ratio by one value path, to override in observer 
        /// </summary>
        /// <param name="RatioConfiguration">Path for argument on configuration</param>
        /// <param name="defaultValue">Value is no data in configuration file</param>
        /// <returns></returns>
        protected int GetRatio(string RatioConfiguration, int defaultValue = 0)
        {
            try
            {
                // A cached positive ratio skips the configuration read, so the setting is read
                // only until a positive value has been stored.
                if (RatioValue > 0) return RatioValue;
                var configRatio = System.Configuration.ConfigurationManager.AppSettings[RatioConfiguration];
                var result = 0;
                if (!string.IsNullOrEmpty(configRatio))
                {
                    // A non-numeric setting leaves result at 0, so the code falls through to the
                    // default.
                    Int32.TryParse(configRatio, out result);
                }

                if (result <= 0)
                {
                    // The return value is ignored; this call works by setting RatioValue. For
                    // example, a missing setting with defaultValue 0 stores 0, which the finally
                    // block then raises to 1.
                    GetRatio(defaultValue);
                }
                else
                {
                    RatioValue = result;
                }
            }
            catch(Exception ex)
            {
                ExceptionCatched(ex);
            }
            finally
            {
                //To not throw underneath Exception
                if(RatioValue <= 0)
                {
                    RatioValue = 1;
                }
            }

            return RatioValue;
        }

        /// <summary>
        /// Pour Récupérer la valeur Ratio on initialise avec la valeur par défaut
        /// </summary>
        /// <param name="defaultRatio"></param>
        /// <returns></returns>
        protected int GetRatio(int defaultRatio)
        {
            // A non-negative default is taken only while no ratio is cached. A negative default
            // with nothing cached is logged and replaced by 1, so RatioValue -1 with default -5
            // ends as 1.
            if (RatioValue <= 0 && defaultRatio >= 0)
            {
                RatioValue = defaultRatio;
            }
            else if (RatioValue <= 0)
            {
                Common.Logging.Logger.GetLogger(this).Warn(string.Format("Defaut ratio value {0} for {1} is incorrect !", defaultRatio, GetType()));
                RatioValue = 1;
            }

            return RatioValue;
        }

        /// <summary>
        ///     Execution d'un Pulse
        /// </summary>
        public bool Tick()
        {
            bool returnResult;
            // Cleared before the call and restored in finally, so callers see the observer as busy
            // only while the delegate runs.
            IsAvailable = false;

            try
            {
                returnResult = ExecutionMethod();
                if (returnResult)
                {
                    OnTickSuccess();
                }
                else
                {
                    OnTickFailure();
                }
            }
            catch (Exception exception)
            {
                // An exception counts as a failure in the return value, but neither OnTickSuccess
                // nor OnTickFailure runs.
                returnResult = false;
                ExceptionCatched(exception);
            }
            finally
            {
                IsAvailable = true;
            }

            return returnResult;
        }

        /// <summary>
        /// Called when there was not error after execution
        /// </summary>
        protected virtual void OnTickSuccess()
        {
        }

        /// <summary>
        /// Called when there was error after execution
        /// </summary>
        protected virtual void OnTickFailure()
        {
        }

        protected virtual void ExceptionCatched(Exception exception)
        {
            Common.Logging.Logger.GetLogger(this).Error(exception);
        }
    }
}
