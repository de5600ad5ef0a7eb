/*
 * Handles printer requests along two paths. PrinterControllerAction.ExecuteAction performs a
 * single printer action (set default, delete, map, job control, test page, list jobs) and reports
 * Completed or Failed in a Result, sometimes with a PrinterQueue in targetData.
 * ReactivePrinterController.GetResponseData lists every printer together with its per-user default
 * flags as a PrinterDataCollection. The remaining classes are JSON-mapped shapes for these
 * responses. For most actions the target string is a printer name, but for the job actions it is a
 * job number, and the printer name comes from the action parameters instead.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// Overrides ExecuteAction to dispatch printer commands itself, while GetResponseData listing
    /// comes from the installed ReactivePrinterController.
    /// </summary>
    public class PrinterControllerAction : BaseReactiveFeature
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(PrinterControllerAction)));  
        private ReactivePrinterController _ReactivePrinterController = new ReactivePrinterController();

        public PrinterControllerAction(ReactiveActionParameters _ReactiveActionParameters) : base(_ReactiveActionParameters)
        {
            _ReactiveController = _ReactivePrinterController;
        }        

        /// <summary>
        /// Turns the action string into a FeatureAction, runs the matching printer call, and maps
        /// actionSuccess to the Result status. Only returnMessage ends up in StatusDetail.
        /// </summary>
        public override Result ExecuteAction(string target, out object targetData)
        {
            Result result = new Result();
            bool actionSuccess = false;
            string returnMessage = null;
            targetData = null;

            FeatureAction action = this.GetFeatureAction();

            // errMsg collects the messages from the delete, map and test-page calls and is written
            // only to the debug log; it never reaches the Result.
            string errMsg = "";
            // Printer name taken from the action parameters, used only by the job-control actions;
            // it is null when the parameter is absent.
            string printerName = GetActionParameterValue(PrinterActionParameter.PrinterName.ToString(), null);
            string printerActionJobId = target;
            int jobId = 0;
            string userAccountName = "";
            
            if (!string.IsNullOrEmpty(printerActionJobId))
            {
                // TryParse sets jobId to 0 when parsing fails, so "42" gives 42 and "abc" gives 0;
                // a null or empty target also leaves it at 0.
                int.TryParse(printerActionJobId, out jobId);
            }

            try
            {
                switch (action)
                {
                    case FeatureAction.SetDefault:
                        userAccountName = GetActionParameterValue(PrinterActionParameter.UserAccountName.ToString(), null);
                        // The parameter may hold a predefined constant, which is turned into a
                        // real account name before use; GetResponseData applies the reverse
                        // conversion when reporting accounts.
                        userAccountName = Utility.ConvertPredefinedConstantsToUserName(userAccountName);

                        // Here the target is the printer name to make default for that user.
                        actionSuccess = PrinterUtil.SetDefaultPrinterPerUser(userAccountName, target, ref returnMessage);

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Set Default Printer: Printer name: {0}. Ret Value: {1}", target, actionSuccess);
                        }
                        break;
                    case FeatureAction.Delete:
                        bool isNetworkPrinter = false;
                        userAccountName = GetActionParameterValue(PrinterActionParameter.UserAccountName.ToString(), null);
                        userAccountName = Utility.ConvertPredefinedConstantsToUserName(userAccountName);
                        // The user's SID picks that user's hive, so the path becomes
                        // HKEY_USERS\<sid>\Printers\Connections.
                        string userSid = PrinterUtil.GetUserSidByUserName(userAccountName, ref returnMessage);
                        string subKeyPath = string.Format("HKEY_USERS\\{0}\\Printers\\Connections", userSid);
                        string[] subKeys = RegistryUtilReactive.GetSubKeys(subKeyPath, ref returnMessage);
                        // When the subkeys cannot be read, the printer counts as non-network and
                        // is removed with DeletePrinter.
                        if (subKeys != null)
                        {
                            List<string> networkPrinters = PrinterUtil.GetListOfNetworkPrinters(subKeys, Logger);
                            isNetworkPrinter = networkPrinters.Contains(target);
                        }
                        if (isNetworkPrinter)
                        {
                            // Builds a command line for the helper executable in the agent's base
                            // directory, with the printer name quoted and embedded quotes escaped
                            // with a backslash; for example, a name Lab "A" becomes "Lab \"A\"".
                            string cmdString = AppDomain.CurrentDomain.BaseDirectory + "DisconnectNetworkPrinter.exe" + " \"" + target.Replace("\"", "\\\"") + "\"";

                            IntPtr token = IntPtr.Zero;                            
                            // The helper is launched only if a token for the user's session is
                            // obtained; otherwise actionSuccess stays false and no message is set
                            // here.
                            if (ProcessAsUser.GetTokenForSession(userAccountName, ref token))
                            {
                                uint dwWinLogonPID = 0;
                                // Runs the helper as that user with the token, so it disconnects
                                // the connection stored in that user's profile.
                                actionSuccess = ProcessAsUser.LaunchProcessAsUserWithEnv(null, cmdString, null, token, Logger, ref dwWinLogonPID);
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("PrinterAction: LaunchProcessAsUserWithEnv(DisconnectNetworkPrinter.exe) return value: {0}", actionSuccess);
                                }
                            }
                        }
                        else
                        {
                            actionSuccess = PrinterUtil.DeletePrinter(target, ref errMsg);
                        }
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Delete Printer: Printer name: {0}. Ret Value: {1}, error message:{2}", target, actionSuccess, errMsg);
                        }
                        break;
                    case FeatureAction.MapNetworkPrinter:                        
                        actionSuccess = PrinterUtil.MapNetworkPrinter(target, ref errMsg);

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Map Network Printer: Printer name: {0}. Ret Value: {1}, error message:{2}", target, actionSuccess, errMsg);
                        }
                        break;
                    // Here the target is the printer whose queue is returned in targetData.
                    case FeatureAction.ListJobs:
                        if (!string.IsNullOrEmpty(target))
                        {
                            targetData = GetPrinterJobs(target, ref returnMessage);

                            // GetPrinterJobs sets returnMessage only when listing fails, so an
                            // empty message means success.
                            if (string.IsNullOrEmpty(returnMessage))
                            {
                                actionSuccess = true;
                            }
                        }
                        else
                        {
                            returnMessage = "ExecutePrinterAction (ListJobs): Printer name is empty.";

                            if (Logger.IsDebugEnabled)
                            {                                
                                Logger.DebugFormat("ProcessAction: ListJobs. {0}", returnMessage);
                            }
                        }                        
                        break;
                    case FeatureAction.CancelJob:
                        // Job actions use the printer name parameter plus the job number parsed
                        // from target, then re-read the queue so that targetData shows its state
                        // afterwards; a listing error in that refresh replaces any message from
                        // ApplyJobAction.
                        actionSuccess = PrinterUtil.ApplyJobAction(printerName, jobId, JobAction.CancelJob, ref returnMessage);
                        targetData = GetPrinterJobs(printerName, ref returnMessage);
                        break;
                    case FeatureAction.PauseJob:
                        actionSuccess = PrinterUtil.ApplyJobAction(printerName, jobId, JobAction.PauseJob, ref returnMessage);
                        targetData = GetPrinterJobs(printerName, ref returnMessage);
                        break;
                    case FeatureAction.RestartJob:
                        actionSuccess = PrinterUtil.ApplyJobAction(printerName, jobId, JobAction.RestartJob, ref returnMessage);
                        targetData = GetPrinterJobs(printerName, ref returnMessage);
                        break;
                    case FeatureAction.ResumeJob:
                        actionSuccess = PrinterUtil.ApplyJobAction(printerName, jobId, JobAction.ResumeJob, ref returnMessage);
                        targetData = GetPrinterJobs(printerName, ref returnMessage);
                        break;
                    case FeatureAction.PrintTestPage:
                        // Here the target is the printer name; errMsg is only logged.
                        actionSuccess = PrinterUtil.PrintTestPage(target, ref errMsg);

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Print Test Page. Printer name: {0}. Ret Value: {1}, error message: {2}", target, actionSuccess, errMsg);
                        }
                        break;
                    case FeatureAction.List:
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("PrinterAction: Printer action is {0}. No need to process.", action.ToString());
                        }
                        break;
                    case FeatureAction.Unknown:
                    // Unknown, or any other FeatureAction that matched but is not a printer
                    // action, fails with an explanatory message.
                    default:
                        actionSuccess = false;
                        returnMessage = string.Format("Printer action {0} is invalid.", action.ToString());

                        if(Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("PrinterAction: {0}", returnMessage);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the printer calls is reported as Failed with the exception
                // message.
                actionSuccess = false;
                returnMessage = ex.Message;

                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("PrinterControllerAction.ExecuteAction {0} caught exception: {1}", action.ToString(), returnMessage);
                }
            }
            // The original target string is echoed back, even for job actions where it holds a job
            // number.
            result.Target = target;

            if (actionSuccess)
            {
                result.Status = ResponseStatus.Completed.ToString();
            }
            else
            {
                result.Status = ResponseStatus.Failed.ToString();
            }
            result.StatusDetail = returnMessage;

            return result;
        }

        /// <summary>
        /// Copies each PrintJob from PrinterUtil into the JSON-mapped PrinterJob, with status items
        /// collected into an array. The queue is returned even when listing reported an error, and
        /// returnMessage is left untouched when there is none.
        /// </summary>
        private PrinterQueue GetPrinterJobs(string printerName, ref string returnMessage)
        {
            string errorMessage = "";
            PrinterQueue printerQueue = new PrinterQueue();
            printerQueue.PrinterName = printerName;

            List<PrintJob> printJobs = PrinterUtil.GetPrinterJobs(printerName, ref errorMessage);
            List<PrinterJob> printerJobs = new List<PrinterJob>();

            foreach (PrintJob pj in printJobs)
            {
                PrinterJob aPrinterJob = new PrinterJob();
                aPrinterJob.JobNumber = pj.JobNumber;
                aPrinterJob.DocumentName = pj.DocumentName;
                aPrinterJob.Owner = pj.Owner;
                aPrinterJob.PrintJobStatus = pj.Status.ToArray();
                aPrinterJob.SizeTotal = pj.SizeTotal;
                aPrinterJob.PagesTotal = pj.PagesTotal;
                aPrinterJob.SizePrinted = pj.SizePrinted;
                aPrinterJob.PagesPrinted = pj.PagesPrinted;
                aPrinterJob.TimeSubmitted = pj.TimeSubmitted;
                printerJobs.Add(aPrinterJob);
            }
            printerQueue.PrinterJob = printerJobs.ToArray();

            // On error the caller's message is overwritten with a prefixed text, and the jobs
            // copied so far are still returned.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                returnMessage = string.Format("Printer ListJobs.  error message:  {0}", errorMessage);

                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(returnMessage);
                }
            }
            return printerQueue;
        }
    }

    /// <summary>
    /// Builds the printer inventory returned for a listing request, converting status codes and
    /// user names into reportable values.
    /// </summary>
    public class ReactivePrinterController : IReactiveToolController
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(PrinterControllerAction)));  
        /// <summary>
        /// Undefined codes map to Unknown so that the string enum converter on PrinterDetail always
        /// has a named member to write; a code outside PrinterStatus becomes Unknown.
        /// IntToExtendedPrinterStatus below does the same for ExtendedPrinterStatus.
        /// </summary>
        private static PrinterStatus IntToPrinterStatus(int value)
        {
            if (!Enum.IsDefined(typeof(PrinterStatus), value))
            {
                return PrinterStatus.Unknown;
            }
            return (PrinterStatus)value;
        }

        private static ExtendedPrinterStatus IntToExtendedPrinterStatus(int value)
        {
            if (!Enum.IsDefined(typeof(ExtendedPrinterStatus), value))
            {
                return ExtendedPrinterStatus.Unknown;
            }
            return (ExtendedPrinterStatus)value;
        }
        
        /// <summary>
        /// Returns the collection on success. After an exception it returns null, unless the
        /// machine is in safe mode with networking, in which case it returns an empty collection;
        /// in both cases returnMessage holds the exception text.
        /// </summary>
        public object GetResponseData(out string returnMessage)
        {            
            PrinterDataCollection printerDataCollection = null;
            try
            {
                List<PrinterDetail> printersDetail = new List<PrinterDetail>();

                // Gather Printer Data                
                List<PrinterData> printerDataList = null;                
                // All printers are gathered in one call, and each is then copied into a
                // PrinterDetail.
                printerDataList = PrinterUtil.GetPrinterDataList(Logger);                

                // Populate Printer Data up to the ReactiveManagement back end
                foreach (PrinterData printerData in printerDataList)
                {
                    PrinterDetail aPrinterDetail = new PrinterDetail();
                    aPrinterDetail.Description = printerData.Description;
                    aPrinterDetail.DriverInstallDate = printerData.DriverInstallDate;
                    aPrinterDetail.DriverName = printerData.DriverName;
                    aPrinterDetail.DriverVersion = printerData.DriverVersion;
                    aPrinterDetail.IsDefault = printerData.IsDefault;
                    aPrinterDetail.IsLocal = printerData.IsLocal;
                    // The WorkOffline flag is reported under the name isOffline.
                    aPrinterDetail.IsOffline = printerData.WorkOffline;
                    aPrinterDetail.Location = printerData.Location;
                    aPrinterDetail.Manufacture = printerData.Manufacture;
                    aPrinterDetail.Model = printerData.Model;
                    aPrinterDetail.Name = printerData.Name;
                    aPrinterDetail.Port = printerData.Port;
                    aPrinterDetail.ServerPath = printerData.ServerPath;                    
                    aPrinterDetail.NumberOfPrintJobs = printerData.NumberOfPrintJobs;
                    aPrinterDetail.ExtendedPrinterStatus = IntToExtendedPrinterStatus(printerData.ExtendedStatus);
                    aPrinterDetail.Status = IntToPrinterStatus(printerData.Status);

                    List<UserAccount> userAccounts = new List<UserAccount>();
                    // Qualified because this namespace declares its own UserAccount type; the
                    // framework's accounts are copied into it.
                    foreach (framework.util.UserAccount printerUserAccount in printerData.UserAccounts)
                    {
                        UserAccount aUserAccount = new UserAccount();                        
                        // Real user names are turned into predefined constants where applicable,
                        // the reverse of the conversion ExecuteAction applies to incoming names.
                        aUserAccount.UserName = Utility.ConvertUserToPredefinedConstants(printerUserAccount.UserName);
                        aUserAccount.DefaultStatus = printerUserAccount.DefaultStatus;
                        userAccounts.Add(aUserAccount);
                    }
                    aPrinterDetail.UserAccount = userAccounts.ToArray();

                    printersDetail.Add(aPrinterDetail);
                }

                // Set only after every printer has been copied, so any exception in the loop
                // leaves the catch block's message in its place.
                returnMessage = string.Empty;
                printerDataCollection = new PrinterDataCollection();
                printerDataCollection.PrinterDetails = printersDetail.ToArray();
                printerDataCollection.Property = null;

                if (Logger.IsDebugEnabled)
                {                    
                    Logger.DebugFormat("GetResponseData (Printers): Number of printers found: {0}", printersDetail.Count);                    
                    foreach (PrinterDetail aPrinterDetail in printersDetail)
                    {
                        Logger.DebugFormat("   Printer Name: {0}, Print Jobs: {1}, User Accounts: {2}", aPrinterDetail.Name, 
                            aPrinterDetail.NumberOfPrintJobs, aPrinterDetail.UserAccount.Length);
                        foreach(UserAccount userAccount in aPrinterDetail.UserAccount)
                        {
                            Logger.DebugFormat("   Printer Name: {0}, User Account: {1}, Default: {2}", aPrinterDetail.Name,
                            userAccount.UserName, userAccount.DefaultStatus);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                returnMessage = ex.Message;

                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetResponseData (Printers): Exception occurred while obtaining printer list. Message={0}", ex.Message);
                }
            }
            
            // Reached only after the try block failed (the collection is still null) while in safe
            // mode with networking; an empty list is returned instead of null.
            if(Rebooter.GetCurrentBootMode() == BootMode.SafeMode_with_Networking && printerDataCollection == null)
            {
                printerDataCollection = new PrinterDataCollection();
                printerDataCollection.PrinterDetails = (new List<PrinterDetail>()).ToArray();
                printerDataCollection.Property = null;
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Safe mode with network");
                }
            }

            return printerDataCollection;
        }        
    }
    
    /// <summary>
    /// Top-level listing payload; the printers are serialized under "data".
    /// </summary>
    public class PrinterDataCollection
    {
        [JsonProperty("data")]
        public PrinterDetail[] PrinterDetails
        {
            get;
            set;
        }

        [JsonProperty("property")]
        public Property[] Property
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One printer in the listing; Status and ExtendedPrinterStatus are serialized as enum names.
    /// </summary>
    public class PrinterDetail
    {

        [JsonProperty("printerName")]
        public string Name
        {
            get;
            set;
        }

        [JsonProperty("model")]
        public string Model
        {
            get;
            set;
        }

        [JsonProperty("manufacture")]
        public string Manufacture
        {
            get;
            set;
        }

        [JsonProperty("description")]
        public string Description
        {
            get;
            set;
        }

        [JsonProperty("location")]
        public string Location
        {
            get;
            set;
        }

        [JsonProperty("isDefault")]
        public bool IsDefault 
        {
            get;
            set;
        }

        [JsonProperty("isLocal")]
        public bool IsLocal
        {
            get;
            set;
        }

        [JsonProperty("isOffline")]
        public bool IsOffline
        {
            get;
            set;
        }

        [JsonProperty("port")]
        public string Port
        {
            get;
            set;
        }

        [JsonProperty("serverPath")]
        public string ServerPath
        {
            get;
            set;
        }
        
        [JsonProperty("status")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PrinterStatus Status
        {
            get;
            set;
        }

        [JsonProperty("extendedstatus")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ExtendedPrinterStatus ExtendedPrinterStatus
        {
            get;
            set;
        }

        [JsonProperty("driverName")]
        public string DriverName
        {
            get;
            set;
        }

        [JsonProperty("driverInstallDate")]
        public string DriverInstallDate
        {
            get;
            set;
        }

        [JsonProperty("driverVersion")]
        public string DriverVersion
        {
            get;
            set;
        }

        [JsonProperty("numberOfPrintJobs")]
        public int NumberOfPrintJobs
        {
            get;
            set;
        }

        /// <summary>
        /// Per-user entries showing whether this printer is that user's default.
        /// </summary>
        [JsonProperty("userAccounts")]
        public UserAccount[] UserAccount
        {
            get;
            set;
        }
    }
    
    /// <summary>
    /// Queue snapshot placed in targetData by ListJobs and by each job-control action.
    /// </summary>
    public class PrinterQueue
    {
        [JsonProperty("printerName")]
        public string PrinterName
        {
            get;
            set;
        }

        [JsonProperty("printerJobs")]
        public PrinterJob[] PrinterJob
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One print job as copied in GetPrinterJobs; status is an array of strings.
    /// </summary>
    public class PrinterJob
    {

        [JsonProperty("jobNumber")]
        public int JobNumber
        {
            get;
            set;
        }

        [JsonProperty("documentName")]
        public string DocumentName
        {
            get;
            set;
        }

        [JsonProperty("status")]
        public string[] PrintJobStatus
        {
            get;
            set;
        }

        [JsonProperty("owner")]
        public string Owner
        {
            get;
            set;
        }

        [JsonProperty("pagesTotal")]
        public int PagesTotal
        {
            get;
            set;
        }

        [JsonProperty("sizeTotal")]
        public int SizeTotal
        {
            get;
            set;
        }

        [JsonProperty("pagesPrinted")]
        public int PagesPrinted
        {
            get;
            set;
        }

        [JsonProperty("sizePrinted")]
        public int SizePrinted
        {
            get;
            set;
        }

        [JsonProperty("timeSubmitted")]
        public string TimeSubmitted
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Account name, possibly a predefined constant, and whether this printer is that account's
    /// default.
    /// </summary>
    public class UserAccount
    {        
        [JsonProperty("userName")]
        public string UserName
        {
            get;
            set;
        }

        [JsonProperty("defaultStatus")]
        public bool DefaultStatus
        {
            get;
            set;
        }
    }
}
