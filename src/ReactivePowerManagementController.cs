/*
 * Carries out a reboot, a safe-mode reboot or a shutdown of the local machine, chosen by matching
 * the request's action string against FeatureAction names. PowerManagementControllerAction gives
 * its parameters to the controller before installing it in the base class, because
 * GetFeatureAction reads ActionString from those parameters. GetResponseData always returns null;
 * the outcome is reported only through returnMessage, which stays empty on success.
 */
using System;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.ReactiveManagement
{
    public class PowerManagementControllerAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(AgentActionMessageHandler)));        
        private ReactivePowerManagementController _ReactivePowerManagementController = new ReactivePowerManagementController();

        public PowerManagementControllerAction(ReactiveActionParameters _ReactiveActionParameters) : base(_ReactiveActionParameters)
        {            
            // Must run before the controller is used, because GetFeatureAction dereferences the
            // stored parameters; without them the call would throw inside GetResponseData's try
            // block and the caught message would be returned.
            _ReactivePowerManagementController.SetReactiveActionParameters(_ReactiveActionParameters);
            _ReactiveController = _ReactivePowerManagementController;
        }        
    }

    public class ReactivePowerManagementController : IReactiveToolController
    {        
        protected static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(AgentActionMessageHandler)));
        private ReactiveActionParameters _ReactiveActionParameters;
        /// <summary>
        /// User-facing notice passed to ShutdownLocal for a reboot; shutdownMsg below plays the
        /// same role for a shutdown.
        /// </summary>
        private readonly string rebootMsg = "A reboot has been requested by your system administrator. Please save your work.";
        private readonly string shutdownMsg = "A shutdown has been requested by your system administrator. Please save your work.";

        public void SetReactiveActionParameters(ReactiveActionParameters reactiveActionParameters)
        {
            _ReactiveActionParameters = reactiveActionParameters;
        }

        /// <summary>
        /// Virtual, so a subclass can replace the dispatch. Each branch creates its own Rebooter.
        /// </summary>
        public virtual object GetResponseData(out string returnMessage)
        {
            returnMessage = "";

            try
            {
                FeatureAction action = this.GetFeatureAction();
                switch (action)
                {
                    case FeatureAction.Reboot:
                        {
                            Rebooter rebooter = new Rebooter();
                            // Reboot and Shutdown make the same call, except for the second
                            // argument (true here, false for shutdown) and the message text.
                            bool success = rebooter.ShutdownLocal(true, true, 15, rebootMsg, Logger);
                            if (!success)
                            {
                                returnMessage = "Reboot request failed";
                            }
                        }
                        break;
                    case FeatureAction.SafeModeReboot:
                        {
                            Rebooter rebooter = new Rebooter();
                            // SafeRebootLocal reports failure by writing into returnMessage
                            // itself, so this branch does no checking of its own.
                            rebooter.SafeRebootLocal(Logger, ref returnMessage);
                        }
                        break;
                    case FeatureAction.Shutdown:
                        {
                            Rebooter rebooter = new Rebooter();
                            bool success = rebooter.ShutdownLocal(true, false, 15, shutdownMsg, Logger);
                            if (!success)
                            {
                                returnMessage = "Shutdown request failed";
                            }
                        }
                        break;
                    // Reached for Unknown and for any other FeatureAction name that matched but is
                    // not a power action.
                    default:
                        returnMessage = string.Format("Power Management action {0} is invalid.", action.ToString());
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("PMAction: {0}", returnMessage);
                        }
                        break;
                }
            }
            catch (Exception ex) 
            {
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("Exception in GetRebootData: {0}", ex.Message);
                }
            }

            // No payload is produced for power actions; callers must read returnMessage.
            return null;
        }
        
        /// <summary>
        /// Walks the enum values in declaration order and takes the first name that matches
        /// ActionString, ignoring case; for example, "reboot" and "REBOOT" both give Reboot, and a
        /// string with no match gives Unknown.
        /// </summary>
        public FeatureAction GetFeatureAction()
        {
            FeatureAction action = FeatureAction.Unknown;
            foreach (FeatureAction feature in Enum.GetValues(typeof(FeatureAction)))
            {
                if (string.Compare(_ReactiveActionParameters.ActionString, feature.ToString(), true) == 0)
                {
                    action = feature;                    
                    break;
                }
            }
            return action;
        }
    }
}
