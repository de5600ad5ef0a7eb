/*
 * Carries out one Active Directory action on a user or a domain and reports the outcome as a
 * Result. ExecuteAction reads the requested action from the base feature and builds an account
 * object from the action's Domain, AccountName and AccountDetail parameters. It then branches:
 * listing users goes through the AD controller, while unlock, delete, enable, disable and password
 * reset go through the account object. Most of those actions then re-read the user through the
 * controller and return it as data. Any exception becomes a Failed result whose detail is the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Configuration;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.ReactiveManagement
{
    class ADControllerAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ADControllerAction)));

        private readonly string controllerName = "ADController";
        /// <summary>
        /// The constructor also hands this instance to the base class as its controller, so the
        /// base feature and this action work on the same object.
        /// </summary>
        private ReactiveADController _ReactiveADController = new ReactiveADController();

        public ADControllerAction(ReactiveActionParameters _ReactiveActionParameters) :
            base(_ReactiveActionParameters)
        {
            _ReactiveController = _ReactiveADController;
        }

        /// <summary>
        /// target is the domain name for ListUsers and the user name for every other action;
        /// targetData receives an ADDomain, a re-read user, or stays null.
        /// </summary>
        public override Result ExecuteAction(string target, out object targetData)
        {
            Result opResult = new Result();
            bool opSucceeded = true;
            string returnMessage = null;
            targetData = null;
            FeatureAction action = GetFeatureAction();

            bool useFallback;
            // TryParse leaves useFallback false when the setting is missing or is not a boolean,
            // so the primary listing method is the default.
            bool.TryParse(ConfigurationManager.AppSettings["UseActiveDirectoryFallback"], out useFallback);
            Logger.DebugFormat("Using active directory fallback method: {0}", useFallback);
            
            try
            {
                string ADDomainName = GetActionParameterValue(ADActionParameter.Domain.ToString(), null);
                // Built before the switch for every action, including ListUsers, which does not
                // use it; an exception here is caught below and fails the action.
                dradaria.agent.framework.util.ADAccountManagement ADAccount = getAccountObject(ADDomainName);

                switch (action)
                {
                    case FeatureAction.ListUsers:
                        List<DomainUser> userList = new List<DomainUser>();
                        if(useFallback)
                        {
                            Logger.DebugFormat("GetADUserListFallback domain: {0}", target);
                            userList = _ReactiveADController.GetADUserListFallback(target, out returnMessage);
                        }
                        else
                        {
                            Logger.DebugFormat("GetADUserList domain: {0}", target);
                            userList = _ReactiveADController.GetADUserList(target, out returnMessage);
                        }

                        // An empty list marks the action Failed, but the domain with an empty user
                        // array is still returned as data.
                        if (userList.Count == 0)
                        {
                            opSucceeded = false;
                        }

                        ADDomain _ADDomain = new ADDomain();
                        _ADDomain.DomainName = target;
                        _ADDomain.DomainUserList = userList.ToArray();

                        targetData = _ADDomain;

                        Logger.DebugFormat("ExecuteAction=> Feature: {0}, Action: {1}, Target(Domain Name): {2}, response: {3}, {4}", controllerName, action.ToString(), target, opSucceeded, returnMessage);
                        break;
                    case FeatureAction.UnlockUser:
                        ADAccount.UnlockUserAccount(target);
                        targetData = _ReactiveADController.GetOneADUser(ADDomainName, target);
                        // Success is set without any return value from the unlock; only an
                        // exception from the unlock or from the re-read turns this into Failed,
                        // with a null detail otherwise.
                        opSucceeded = true;

                        Logger.DebugFormat("ExecuteAction=> Feature: {0}, Action: {1}, Target(User Name): {2}.", controllerName, action.ToString(), target);
                        break;
                    case FeatureAction.DeleteUser:
                        // Delete returns no user data, since there is nothing left to re-read; the
                        // outcome comes only from DeleteUser's result and message.
                        opSucceeded = ADAccount.DeleteUser(target, ref returnMessage, Logger);
                        break;
                    case FeatureAction.EnableUser:
                    case FeatureAction.DisableUser:
                        // Enable and disable share one call: enable is true only for EnableUser,
                        // so DisableUser passes false. The user is re-read whether or not the
                        // change succeeded.
                        bool enable = (action == FeatureAction.EnableUser);

                        opSucceeded = ADAccount.EnableUserAccount(target, enable, ref returnMessage, Logger);
                        targetData = _ReactiveADController.GetOneADUser(ADDomainName, target);
                        break;
                    case FeatureAction.ResetPwd:
                        opSucceeded = ResetUserPwd(ADAccount, target, out returnMessage);

                        // The refreshed user is returned only after a successful reset; on failure
                        // targetData stays null and the detail carries the error.
                        if (opSucceeded)
                        {
                            targetData = _ReactiveADController.GetOneADUser(ADDomainName, target);
                        }
                        break;

                    case FeatureAction.Unknown:
                    default:
                        opSucceeded = false;
                        returnMessage = string.Format("{0} action {1} is invalid.", controllerName, action.ToString());
                        Logger.Error(returnMessage);
                        break;
                }
            }
            catch (Exception ex)
            {
                opSucceeded = false;
                returnMessage = ex.Message;
                // action was read before the try, so it is still available for this log line even
                // when the failure came from inside the switch.
                Logger.ErrorFormat("{0} action {1} caught exception: {2}", controllerName, action.ToString(), returnMessage);
            }

            opResult.Target = target;

            if (opSucceeded)
            {
                opResult.Status = ResponseStatus.Completed.ToString();
            }
            else
            {
                opResult.Status = ResponseStatus.Failed.ToString();
            }

            opResult.StatusDetail = returnMessage;

            return opResult;
        }

        /// <summary>
        /// Resets the target user's password to the UserPwd parameter, optionally unlocking the
        /// account first and forcing a change at next logon. Any exception is caught and reported
        /// as false with the exception message, including a bool.Parse failure on a flag that is
        /// neither "true" nor "false". The unlock happens before the password is set, and expiry is
        /// requested only after it.
        /// </summary>
        private bool ResetUserPwd(ADAccountManagement ADAccount, string target, out string returnMessage)
        {
            returnMessage = null;
            bool isSucceeded = false;
            
            try
            {
                string userPwd = GetActionParameterValue(ADActionParameter.UserPwd.ToString(), null);
                string changePasswordAtNextLogon = GetActionParameterValue(ADActionParameter.ChangePasswordAtNextLogon.ToString(), null);
                string unlockUser = GetActionParameterValue(ADActionParameter.UnlockUser.ToString(), null);

                using (System.DirectoryServices.AccountManagement.UserPrincipal userPrincipal = ADAccount.GetUser(target))
                {
                    // UnlockUser and ChangePasswordAtNextLogon may be left out: no unlock, no change at next logon
                    if (userPrincipal.IsAccountLockedOut() && unlockUser != null && bool.Parse(unlockUser))
                    {
                        userPrincipal.UnlockAccount();
                    }

                    userPrincipal.SetPassword(userPwd);

                    // Expiry is skipped when the account is flagged as unable to change its
                    // password, even if the parameter asks for it.
                    if (changePasswordAtNextLogon != null && bool.Parse(changePasswordAtNextLogon) && !userPrincipal.UserCannotChangePassword)
                    {
                        userPrincipal.ExpirePasswordNow();
                    }
                }

                isSucceeded = true;
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ResetUserPwd=> Target(User Name): {0} finished with status {1}. {2}", target, isSucceeded, returnMessage);
            }

            return isSucceeded;
        }

        /// <summary>
        /// Creates the account object for the given domain, using the AccountName and AccountDetail
        /// action parameters as its credentials; a missing parameter is passed on as null.
        /// </summary>
        private ADAccountManagement getAccountObject(string domain)
        {
            string userName = GetActionParameterValue(ADActionParameter.AccountName.ToString(), null);
            string userPassword = GetActionParameterValue(ADActionParameter.AccountDetail.ToString(), null);

            ADAccountManagement account = new ADAccountManagement(domain, userName, userPassword);
            userName = null;
            userPassword = null;
            return account;
        }
    }
}
