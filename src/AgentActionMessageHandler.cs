using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using System;
using System.IO;
using System.Collections;
using System.Threading;

using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection.Emit;

using log4net;
using System.ServiceProcess;
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    public class AgentActionMessageHandler
    {
        #region Private Members


        private static AgentLog Logger =
                                new AgentLog(LogManager.GetLogger(typeof(AgentActionMessageHandler)));

        internal static object reqLock = new object();

        #endregion

        #region Instance Access

        public static
            readonly AgentActionMessageHandler instance =
                    new AgentActionMessageHandler();

        public static AgentActionMessageHandler Instance
        {
            get { return instance; }
        }
        #endregion

        #region Variables

        internal Hashtable Requests = new Hashtable();
        private long threadCount = 0;
        TriggeredThreadUsingDelegates triggeredThreadUsingDelegates;
        DateTime dateTimeStart;
        #endregion
        #region Construct/destruct

        public AgentActionMessageHandler()
        {
            // Report pointer size
            int iPointerSize = (IntPtr.Size == 8) ? 64 : 32;
            Logger.WarnFormat("Reactive is running in {0}-bit mode", iPointerSize);
                    
            try
            {               
                DirectoryInfo agentInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                ReactiveXMLParams.xmlRequestFileSubDirFullPath = Path.Combine(agentInfo.Parent.FullName, "Temp");
                if (!Directory.Exists(ReactiveXMLParams.xmlRequestFileSubDirFullPath))
                {
                    Directory.CreateDirectory(ReactiveXMLParams.xmlRequestFileSubDirFullPath);
                }
                ReactiveXMLParams.xmlRequestFileFullPath = Path.Combine(ReactiveXMLParams.xmlRequestFileSubDirFullPath, "ReactiveRequests.xml");
                AgentActionMessageHandler.CreateXMLFile(ReactiveXMLParams.xmlRequestFileFullPath, null, "Requests");
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("AgentActionMessageHandler: Exception: {0}", ex.Message);
                }

            }
            triggeredThreadUsingDelegates = new TriggeredThreadUsingDelegates("ReactiveManagementThread");
            triggeredThreadUsingDelegates.Logger = Logger;
            triggeredThreadUsingDelegates.MaxQueueSize = 100;
            triggeredThreadUsingDelegates.ExecuteTask += DoWork;
        }

        //destructor
        ~AgentActionMessageHandler()
        {
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Start monitoring thread for the agent to perform requested actions
        /// </summary>
        public void Start()
        {
            dateTimeStart = DateTime.Now;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(IgnoreCertificateErrorHandler);
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("AgentActionMessage: Start - begin, {0}", dateTimeStart.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            ReportOngoingRequestResults(true);              
            try
            {
                try
                {
                    triggeredThreadUsingDelegates.Start();
                }
                catch (Exception er)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("AgentActionMessage: Start  *** Exception: {0}", er.StackTrace);
                    }
                }
            }
            finally
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("AgentActionMessage: Start - end");
                }
            }
        }

        /// <summary>
        /// Stops the monitoring thread
        /// </summary>
        public void Stop()
        {
            if (triggeredThreadUsingDelegates != null)
                triggeredThreadUsingDelegates.Stop();
        }

        public void processAgentActionMessage(string decodedMessage)
        {
            try
            {
                threadCount++;
                Thread reactiveMessageThread = new Thread(new ParameterizedThreadStart(processReactiveMessageExchangeInThread));
                reactiveMessageThread.Name = string.Format("ReactiveMessageThread #{0}", threadCount);
                reactiveMessageThread.Start(decodedMessage); //do the processing from a different thread
            }
            catch (Exception innerEx)
            {
                Logger.Error(" *** ERROR: Failed to start 'threadToProcessMessageFromUI' thread (processAgentActionMessage). " + innerEx.Message);
            }
        }

        #endregion

        private void processReactiveMessageExchangeInThread(Object message)
        {
            try
            {
                string decodedMessage = (string)message;
                ActionRequests curRequest = new ActionRequests();
                curRequest.startTime = DateTime.Now;
                ReactiveActionParameters ReactiveActionParameters = ReactiveManagementUtil.ParseRequest(decodedMessage);
                curRequest.UUID = ReactiveActionParameters.Uuid; 

                lock (reqLock)
                {
                    if (Requests.Contains(ReactiveActionParameters.Uuid))
                    {
                        Logger.WarnFormat("ActionRequests[{0}] already in progress; skipping", ReactiveActionParameters.FeatureString);
                        return;
                    }
                    if (File.Exists(ReactiveXMLParams.xmlRequestFileFullPath))
                    {
                        XmlRequest xmlRequest = new XmlRequest();
                        xmlRequest.startTimeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        xmlRequest.endTimeStamp = null;
                        xmlRequest.action = ReactiveActionParameters;
                        xmlRequest.response = null;

                        if (!XmlFileHelper.AppendToXMLFile(ReactiveXMLParams.xmlRequestFileFullPath, xmlRequest, Logger))
                        {
                            Logger.WarnFormat("processReactiveMessageExchangeInThread. File {0} cannot be appended", ReactiveXMLParams.xmlRequestFileFullPath);
                        }
                    }
                    Requests.Add(ReactiveActionParameters.Uuid, curRequest);
                }

                Logger.WarnFormat("processReactiveMessageExchangeInThread. Feature: {0}, Action: {1}, RequestBody: {2}", ReactiveActionParameters.FeatureString, ReactiveActionParameters.ActionString, ReactiveActionParameters.JsonReq);
                BaseReactiveFeature featureController = GetFeatureController(ReactiveActionParameters);
                if (featureController == null)
                {
                    Logger.ErrorFormat("processReactiveMessageExchangeInThread. Unknow Feature: {0}", ReactiveActionParameters.FeatureString);
                }
                else
                {
                    featureController.DoWork();
                }
                Logger.WarnFormat("processReactiveMessageExchangeInThread. {0}", decodedMessage);
            }
            catch (Exception exception)
            {
                Logger.Error("processReactiveMessageExchangeInThread(): ERROR: " + exception.Message + " " + exception.StackTrace);
            }
        }

        private  BaseReactiveFeature GetFeatureController(ReactiveActionParameters _ReactiveActionParameters)
        {
            BaseReactiveFeature featureController = null;
            ReactiveFeatureName reactiveFeatureName = GetFeatureName(_ReactiveActionParameters.FeatureString);

            switch (reactiveFeatureName)
            {
                case ReactiveFeatureName.FileSystemController:
                    featureController = new FileSystemAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.StartupController:
                    featureController = new StartupAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.ApplicationController:
                    featureController = new ApplicationAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.PrinterController:
                    featureController = new PrinterControllerAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.DomainController:   
                    featureController = new ADControllerAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.RegistryController:
                    featureController = new RegistryControllerAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.ProcessController:
                    featureController = new ProcessControllerAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.ServiceController:
                    featureController = new ServiceControllerAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.Overview:
                    featureController = new OverviewControllerAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.PowerManagementController:
                    featureController = new PowerManagementControllerAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.UserListController:
                    featureController = new  UserListAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.CommandPrompt:
                    featureController = new CommandPromptControllerAction(_ReactiveActionParameters);
                    break;
                case ReactiveFeatureName.Unknown:
                    break;
                default:
                    break;
            }        
            return featureController;
        }

        private  ReactiveFeatureName GetFeatureName(string featureString)
        {
            ReactiveFeatureName reactiveFeatureName = ReactiveFeatureName.Unknown;
            foreach (ReactiveFeatureName name in Enum.GetValues(typeof(ReactiveFeatureName)))
            {
                if (string.Compare(featureString, name.ToString(), true) == 0)
                {
                    reactiveFeatureName = name;
                    break;
                }
            }
            return reactiveFeatureName;
        }

        private void DoWork(Object arg)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("AgentActionMessage: Initialised");
            }
        }

        private bool IgnoreCertificateErrorHandler(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("IgnoreCertificateErrorHandler is called");
            }
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public void ReportOngoingRequestResults(bool bReactiveRestart)
        {
            //Request response become messed up after reactive restart
            if (bReactiveRestart)
            {
                int maxTries = 50;
                do
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ReportOngoingRequestResults: HttpBindClient.Instance.XMPPUserName - {0}", HttpBindClient.Instance.XMPPUserName);
                    }
                    maxTries--;
                    Thread.Sleep(1000);
                } while (string.IsNullOrEmpty(HttpBindClient.Instance.XMPPUserName) && maxTries > 0);
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ReportOngoingRequestResults: HttpBindClient.Instance.XMPPUserName - {0}", HttpBindClient.Instance.XMPPUserName);
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ReportOngoingRequestResults: GetConfigItem.AgentConfigPath - {0}", GetConfigItem.AgentConfigPath);
            }
            XmlRequest[] xmlRequestContainer = null;
            lock (reqLock)
            {
                xmlRequestContainer = 
                    XmlFileHelper.DeserializeXmlFile<XmlRequest[]>(ReactiveXMLParams.xmlRequestFileFullPath, "Requests", Logger);
            }
            if (xmlRequestContainer != null)
            {
                int count = 0;
                foreach (XmlRequest xmlRequest in xmlRequestContainer)
                {
                    Thread reactiveOngoingMessageThread = new Thread(new ParameterizedThreadStart(processReactiveOngoingMessageThread));
                    reactiveOngoingMessageThread.Name = string.Format("ReactiveOngoingMessageThread #{0}", count);
                    DateTime startTime = DateTime.Parse(xmlRequest.startTimeStamp);
                    dateTimeStart = DateTime.Parse(dateTimeStart.ToString("yyyy-MM-dd HH:mm:ss"));
                    if (bReactiveRestart && xmlRequest.endTimeStamp == null && DateTime.Compare(startTime, dateTimeStart) < 0)
                    {
                        xmlRequest.endTimeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    reactiveOngoingMessageThread.Start(xmlRequest); //do_work from the ongoing message thread
                    count++;
                }  
            }
        }

        private void processReactiveOngoingMessageThread(Object obj)
        {
            XmlRequest xmlRequest = (XmlRequest)obj;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("processReactiveOngoingMessageThread: Processing ongoing request - {0}", xmlRequest.startTimeStamp);
            }
            if (xmlRequest.endTimeStamp != null)
            {
                OngoingControllerAction ongoingControllerAction = new OngoingControllerAction(xmlRequest.action);
                string xmlResultFileName = xmlRequest.action.Uuid.ToString() + ".xml";
                string xmlResultFileFullPath = Path.Combine(ReactiveXMLParams.xmlRequestFileSubDirFullPath, xmlResultFileName);
                ongoingControllerAction.SetXMLResultFileName(xmlResultFileFullPath);             
                if (xmlRequest.response == null)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("processReactiveOngoingMessageThread: no response - sending failture");
                    }
                    FeatureActionResult response = new FeatureActionResult();
                    List<Result> results = new List<Result>();
                    Result[] resultsFromXML = XmlFileHelper.DeserializeXmlFile<Result[]>(xmlResultFileFullPath, "Targets", Logger);

                    if (xmlRequest.action.RequestJsonGeneric == null || xmlRequest.action.RequestJsonGeneric.Targets == null || xmlRequest.action.RequestJsonGeneric.Targets.Length == 0)
                    {
                        if (resultsFromXML == null || resultsFromXML.Length == 0)
                        {
                            Result result = new Result();
                            result.Status = ResponseStatus.Unknown.ToString();
                            results.Add(result);
                        }
                        else
                        {
                            foreach (Result result in resultsFromXML)
                            {
                                results.Add(result);
                            }
                        }
                    }
                    else
                    {                      
                        if (resultsFromXML != null)
                        {
                            foreach (Result result in resultsFromXML)
                            {
                                results.Add(result);
                            }
                        }
                        foreach (Target target in xmlRequest.action.RequestJsonGeneric.Targets)
                        {
                            bool checkTarget = false;
                            if (resultsFromXML != null)
                            {
                                foreach (Result result in resultsFromXML)
                                {
                                    if (string.Compare(result.Target , target.TargetId, true) == 0)
                                    {
                                        checkTarget = true;
                                        break;
                                    }
                                }
                            }
                            if (!checkTarget)
                            {
                                Result unknownResult = new Result();
                                unknownResult.Status = ResponseStatus.Unknown.ToString();
                                unknownResult.Target = target.TargetId;
                                results.Add(unknownResult);
                            }
                        }
                    }

                    RTResponse rtResponse = new RTResponse();
                    rtResponse.Result = results.ToArray();
                    response.ActionResultJson = JsonConvert.SerializeObject(rtResponse);
                    response.ExtendedResponse = "null";
                    response.CompleteCount = "1";
                    response.Status = ResponseStatus.FailedCrashed.ToString();
                    ongoingControllerAction.SubmitResponse(response);
                    return;
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("processReactiveOngoingMessageThread: Successful response - sending");
                }

                ongoingControllerAction.SubmitResponse(xmlRequest.response);
            }
        }

        /// <summary>
        /// This method creates the file specified in the routine.
        /// </summary>
        public static void CreateXMLFile(string xmlFile, object obj, string root)
        {
            try
            {
                if (!File.Exists(xmlFile))
                {
                    if (XmlFileHelper.CreateXMLFile(xmlFile, null, root, Logger))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("AgentActionMessageHandler: File {0} has been created.", xmlFile);
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("AgentActionMessageHandler: File {0} cannot be created.", xmlFile);
                        }
                    }
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("AgentActionMessageHandler: File {0} already exists.", xmlFile);
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("CreateXMLFile. File {0}. Exception: {1}", xmlFile, e.Message);
                }
            }
        }

        public static void AppendResultsToXMLFile(string xmlFile, Result result)
        {
            try
            {
                if (File.Exists(xmlFile))
                {
                    if (result.Status != ResponseStatus.InProgress.ToString())
                    {
                        if (XmlFileHelper.AppendToXMLFile(xmlFile, result, Logger))
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("AppendResultsToXMLFile: File {0}. Result has been appended.", xmlFile);
                            }
                        }
                        else
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("AppendResultsToXMLFile:: File {0}. Result cannot be appended..", xmlFile);
                            }
                        }
                    }
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("AppendResultsToXMLFile:: File {0} does not exist.", xmlFile);
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("AppendResultsToXMLFile. File {0}. Exception: {1}", xmlFile, e.Message);
                }
            }
        }
    
    }
}
