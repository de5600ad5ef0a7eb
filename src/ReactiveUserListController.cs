using System;
using System.Collections.Generic;
using System.Linq;
using dradaria.agent.framework.util;
using dradaria.agent.framework;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveUserListController : IReactiveToolController
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(UserListAction)));

        #region IReactiveToolController Members
        /// <summary>
        /// Get response data.
        /// </summary>
        /// <returns>List of users.</returns>
        public object GetResponseData(out String returnMessage)
        {
            returnMessage = String.Empty;
            object dataObject = null;

            try
            {
                dataObject = new ResponseData
                {
                    Data = this.GetList(out returnMessage)
                };
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
            }
            return dataObject;
        }
        #endregion

        private object[] GetList(out String returnMessage)
        {
            try
            {

                returnMessage = String.Empty;
                List<ReactiveUser> returnList = new List<ReactiveUser>();

                Dictionary<string, string> dictionaryInformation = RegistryUtilReactive.GetUserNameDictionary(ref returnMessage, Logger);
                if (dictionaryInformation.Count > 0)
                {
                    GetLastLoggedInUser vGetLastLoggedInUser = new GetLastLoggedInUser(Logger);
                    List<GetLastLoggedInUser.userLoggedInfo> vListOfUserLoggedInfo = vGetLastLoggedInUser.ListUsers("127.0.0.1");
                    bool vGetLoginInfo = (vListOfUserLoggedInfo.Count > 0);

                    foreach (KeyValuePair<string, string> vKeyValue in dictionaryInformation)
                    {
                        ReactiveUser user = new ReactiveUser();
                        user.userSID = vKeyValue.Key;
                        user.userName = Utility.ConvertUserToPredefinedConstants(vKeyValue.Value);
                        if (vGetLoginInfo)
                        {
                            bool vConsoleSession = false;
                            user.isLogin = GetUserSession(user.userName, vListOfUserLoggedInfo, out vConsoleSession);
                            if (user.isLogin)
                            {
                                user.isConsoleSession = vConsoleSession;
                            }
                        }
                        returnList.Add(user);
                    }
                }

                returnList.TrueForAll(obj => { return writelog(obj); });

                return returnList.ToArray();
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetList=> caught exception: {0}", ex.Message);
                }
            }

            return null;


        }
        private bool GetUserSession(string userDomainName, List<GetLastLoggedInUser.userLoggedInfo> listOfuserLoggedInfo, out bool session)
        {
            bool rvStatus = false;
            session = false;
            try
            {
                foreach (GetLastLoggedInUser.userLoggedInfo vUserInfo in listOfuserLoggedInfo)
                {
                    if ((String.Compare(userDomainName, vUserInfo.domainUserName, true) == 0) && (vUserInfo.connectState == GetLastLoggedInUser.WTS_CONNECTSTATE_CLASS.Active))
                    {
                        rvStatus = true;
                        session = vUserInfo.consoleSession;
                    }
                }
            }
            catch
            {
            }
            return rvStatus;
        }
        private static bool writelog(ReactiveUser obj)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("SID: {0}, Name: {1}, isLogin: {2}, isConsoleSession: {3}",
                    obj.userSID,
                    obj.userName,
                    obj.isLogin,
                    obj.isConsoleSession);
            }

            return true;
        }
    }
}
