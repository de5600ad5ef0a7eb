/*
 * Runs one reactive action request against its targets and reports the results back over XMPP.
 * DoWork is the entry point: it registers the feature in static lists, creates a per-request XML
 * result file, and arms a watchdog task that aborts the worker thread after a configured timeout.
 * It then calls GetFeatureActionResult, which goes through LaunchFeatureAction to the virtual
 * ExecuteAction overloads that derived classes override. Quick-response actions first send an
 * InProgress acknowledgement, then run a heartbeat task that merges partial results from the
 * shared _updateResultList and resends them. SubmitResponse splits the base64 extended response
 * into chunks, sends each one, and updates the persisted request file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;
using dradaria.agent.framework.xmpp;
using System.Management;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace dradaria.agent.ReactiveManagement
{
    //=====================================================================
    // BaseReactiveFeature
    //=====================================================================
    public abstract class BaseReactiveFeature : IReactiveToolFeature
    {
        /// <summary>
        /// Set to null by the constructor, so a derived class has to assign it.
        /// GetFeatureActionResult calls it whenever no action data was collected; while it is null,
        /// that call throws and the result is marked Failed.
        /// </summary>
        protected IReactiveToolController _ReactiveController;
        /// <summary>
        /// Source of the action name, feature name, Uuid, targets and parameters for every decision
        /// in this class.
        /// </summary>
        private ReactiveActionParameters _ReactiveActionParameters;
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(BaseReactiveFeature)));

        /// <summary>
        /// Watchdog wait handle. StopBackgroundThread sets it so the watchdog task wakes at once
        /// instead of waiting out the full timeout.
        /// </summary>
        private ManualResetEvent _backgroundEvent;
        /// <summary>
        /// Read by the watchdog after its wait ends. A true value means the work finished in time
        /// and the worker thread must not be aborted.
        /// </summary>
        private bool _actionDone;
        /// <summary>
        /// Seconds between heartbeat resends of the in-progress result.
        /// </summary>
        private static double HEARTBEAT_INTERVAL = 15;
        /// <summary>
        /// Snapshot of the results finished so far for multi-target launches. LaunchFeatureAction
        /// writes it and UpdateFeatureResult reads it, both under updateResultLock, because the
        /// heartbeat task runs on another thread.
        /// </summary>
        private List<Result> _updateResultList;
        /// <summary>
        /// Token and wait handle for the heartbeat loop. Each StartHeartbeat replaces both, and
        /// StopHeartbeat signals the latest pair.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private ManualResetEvent _resetEvent;
        private object updateResultLock = new object();
        /// <summary>
        /// Static lists shared across instances. reactiveFeatureList holds features currently
        /// inside DoWork, and delayRebootActionList holds the Uuids of running actions whose name
        /// belongs to FeatureAction_DelayReboot. DoWork adds to both and removes in its finally
        /// block.
        /// </summary>
        public static List<BaseReactiveFeature> reactiveFeatureList = new List<BaseReactiveFeature>();
        public static List<string> delayRebootActionList = new List<string>();
        /// <summary>
        /// The thread that entered DoWork. The watchdog aborts this thread on timeout.
        /// </summary>
        public Thread currentThread;
        /// <summary>
        /// Empty until DoWork builds it. SubmitResponse deletes the file only when this path is
        /// non-empty.
        /// </summary>
        protected string xmlResultFileNameFullPath = "";

        protected BaseReactiveFeature(ReactiveActionParameters reactiveActionParameters)
        {
            _ReactiveController = null;
            _ReactiveActionParameters = reactiveActionParameters;
        }

        /// <summary>
        /// Returns the value of the first parameter whose name matches case-insensitively. When a
        /// target is given, only that target's parameters are searched and the global ones are not
        /// used as a fallback. Returns null for an empty name, a null parameter array, or no match.
        /// </summary>
        protected string GetActionParameterValue(string parameterName, Target target = null)
        {
            string actionParameterValue = null;
            Parameter[] parameters = _ReactiveActionParameters.RequestJsonGeneric.GlobalParameters;
            if (target != null)
            {
                parameters = target.Parameters;
            }

            if (!String.IsNullOrEmpty(parameterName) && parameters != null)
            {
                foreach (Parameter parameter in parameters)
                {
                    if (string.Compare(parameter.ParamName, parameterName, true) == 0)
                    {
                        actionParameterValue = parameter.ParamValue;
                        break;
                    }
                }
            }
            return actionParameterValue;
        }

        public void DoWork()
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("DoWork=> {0}, {1}, {2}", _ReactiveActionParameters.FeatureString, _ReactiveActionParameters.ActionString, _ReactiveActionParameters.Uuid);
            }

            // Captured before any other work so the watchdog knows which thread to abort.
            currentThread = Thread.CurrentThread;
            reactiveFeatureList.Add(this);

            // The result file is named "<Uuid>.xml" in the request subdirectory. It is created
            // before any target runs because LaunchFeatureAction appends each target's result to
            // it.
            string xmlResultFileName = _ReactiveActionParameters.Uuid.ToString() + ".xml";
            xmlResultFileNameFullPath = System.IO.Path.Combine(ReactiveXMLParams.xmlRequestFileSubDirFullPath, xmlResultFileName);
            AgentActionMessageHandler.CreateXMLFile(xmlResultFileNameFullPath, null, "Targets");

            FeatureActionResult resultInProgress = new FeatureActionResult();
            // The Completed default sends non-quick actions straight to the single full run in the
            // else branch below. Only a quick-response acknowledgement produces InProgress.
            resultInProgress.Status = ResponseStatus.Completed.ToString();
            try
            {
                // The watchdog is armed before any action work, so a hanging ExecuteAction in a
                // derived class is also covered by the timeout.
                StartBackgroundThread();
                if (IsActionType(typeof(FeatureAction_DelayReboot)))
                {
                    delayRebootActionList.Add(_ReactiveActionParameters.Uuid);
                }

                bool IsQuickResponse = IsActionType(typeof(FeatureAction_QuickResponse));
                if (IsQuickResponse)
                {
                    // Quick pass with launchAction false: targets get quick-response results, and
                    // Completed ones become InProgress. The acknowledgement is sent with
                    // CompleteCount "0" unless the quick pass already failed, in which case the
                    // failure is the only response.
                    resultInProgress = GetFeatureActionResult(false);
                    if (resultInProgress.Status != ResponseStatus.Failed.ToString())
                    {
                        resultInProgress.Status = ResponseStatus.InProgress.ToString();
                        resultInProgress.CompleteCount = "0";
                    }
                    SubmitResponse(resultInProgress);
                }

                if (resultInProgress.Status != ResponseStatus.Failed.ToString())
                {
                    if (resultInProgress.Status == ResponseStatus.InProgress.ToString())
                    {
                        // The heartbeat holds the acknowledgement object and keeps mutating and
                        // resending it while the full run below proceeds. Stopping it right after
                        // the run keeps stale InProgress messages from following the final result.
                        StartHeartbeat(resultInProgress);
                        resultInProgress = GetFeatureActionResult(true);
                        StopHeartbeat();
                    }
                    else
                    {
                        resultInProgress = GetFeatureActionResult(true);
                    }

                    // The watchdog is disarmed before the final send, so a slow send near the
                    // timeout cannot abort the thread mid-submit.
                    StopBackgroundThread();

                    SubmitResponse(resultInProgress);
                }
            }
            catch (ThreadAbortException e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("DoWork=> Caught exception: {0}", e.Message);
                }
                StopHeartbeat();
                // The assignment at the full run never completed, so resultInProgress is still the
                // acknowledgement object that the heartbeat updated. SubmitResponseWithError marks
                // its unfinished targets and sends it as FailedTerminated.
                SubmitResponseWithError(resultInProgress);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("DoWork=> Caught exception: {0}", e.Message);
                }
                // Other exceptions only stop the heartbeat. No response is submitted from this
                // branch.
                StopHeartbeat();
            }
            finally
            {
                // Runs on every path, so the watchdog never aborts a thread that has already left
                // DoWork.
                StopBackgroundThread();

                if (IsActionType(typeof(FeatureAction_DelayReboot)))
                {
                    delayRebootActionList.Remove(_ReactiveActionParameters.Uuid);
                }
                // in finally: the exception of an aborted thread goes on after its catch
                reactiveFeatureList.Remove(this);
            }
        }

        /// <summary>
        /// Sends a result as one or more XMPP messages. Each message carries the full
        /// ActionResultJson body plus one chunk of the base64 extended response, numbered from 1.
        /// After each send, the persisted request file is updated according to send success and
        /// status. Exceptions are logged and not rethrown.
        /// </summary>
        public void SubmitResponse(FeatureActionResult _FeatureActionResult)
        {
            try
            {
                // Chunk size is a count of base64 characters, taken from the configured kilobytes
                // times 1024.
                int CHUNK_SIZE = ApplianceConfig.Instance.XmppChunkInKBytes * 1024;
                //CHUNK_SIZE per base64 administration letter with english alphabet
                UTF8Encoding utf8 = new UTF8Encoding();
                string extentedResponse = System.Convert.ToBase64String(utf8.GetBytes(_FeatureActionResult.ExtendedResponse ?? string.Empty));
                int extentedResponseLen = extentedResponse.Length;

                // Example: a 3000-byte extended response gives 4000 base64 characters. With 1 KB
                // chunks, the floor is 3 and the total is 4: three chunks of 1024 and a last chunk
                // of 928. An empty response gives one empty chunk, and a length that is an exact
                // multiple of the size ends with an empty last chunk.
                int ChunkNumbersFloor = extentedResponseLen / CHUNK_SIZE;
                int ChunkNumbersCeil = ChunkNumbersFloor + 1;

                if (Logger.IsDebugEnabled)
                {
                    if (!String.IsNullOrEmpty(_FeatureActionResult.ExtendedResponse) && _FeatureActionResult.ExtendedResponse.Length > 30)
                    {
                        Logger.DebugFormat("SubmitResponse=> {0}, {1}, Status: {2}, CompleteCount: {3}, {4}, Number of chunks: {5}, begining of extended responce: {6}",
                            _ReactiveActionParameters.FeatureString, _ReactiveActionParameters.ActionString, 
                            _FeatureActionResult.Status, _FeatureActionResult.CompleteCount, _FeatureActionResult.ActionResultJson, ChunkNumbersCeil, _FeatureActionResult.ExtendedResponse.Substring(0, 30));
                    }
                }
                
                for (int n = 0; n < ChunkNumbersCeil; n++)
                {
                    string extentedResponseChunk = "";
                    // The last chunk takes whatever remains. Earlier chunks take exactly
                    // CHUNK_SIZE characters.
                    if (ChunkNumbersCeil == n + 1)
                    {
                        extentedResponseChunk = extentedResponse.Substring(n * CHUNK_SIZE); //take up to the end from string if last chunk
                    }
                    else
                    {
                        extentedResponseChunk = extentedResponse.Substring(n * CHUNK_SIZE, CHUNK_SIZE); //take interm chunk from field
                    }

                    string xmlStr = BuildResponse(_FeatureActionResult, extentedResponseChunk, n + 1, ChunkNumbersCeil).ToString();
                    lock (AgentActionMessageHandler.reqLock)
                    {
                        // The pending request entry is removed under reqLock at the first send for
                        // this Uuid, and the elapsed time is logged. Later chunks and later
                        // submits for the same Uuid no longer find it and skip this.
                        if (AgentActionMessageHandler.Instance.Requests.Contains(_ReactiveActionParameters.Uuid))
                        {
                            ActionRequests actionRequest = (ActionRequests)AgentActionMessageHandler.Instance.Requests[_ReactiveActionParameters.Uuid];
                            AgentActionMessageHandler.Instance.Requests.Remove(_ReactiveActionParameters.Uuid);
                            Logger.InfoFormat("SubmitResponse =====>Done [{0}, {1}, UUID: {2}, StartTime: {3}, EndTime: {4}",
                               _ReactiveActionParameters.FeatureString, _ReactiveActionParameters.ActionString, actionRequest.UUID, actionRequest.startTime, DateTime.Now);
                        }
                    }

                    // The XMPP message type comes from the feature name via GetFeatureType.
                    XMPPMessage message = new XMPPMessage(GetFeatureType(_ReactiveActionParameters.FeatureString), xmlStr);

                    bool IsXMPPsubmited = (ReactiveManagerXMPP.Instance.XMPPSend(Logger, message));
                    // after submit we need to delete record in the file about the request from supervisor

                    lock (AgentActionMessageHandler.reqLock)
                    {
                        // The XPath selects the XmlRequest node whose nested Uuid equals this
                        // request's Uuid. It is used by all three file operations below.
                        string XmlRequestXPathString = String.Format("descendant::XmlRequest[ReactiveActionParameters/Uuid='{0}']", _ReactiveActionParameters.Uuid);
                        // A successful send of a final (non-InProgress) status ends the request.
                        // The first chunk removes its node from the request file, and every chunk
                        // deletes the per-request result file.
                        if (IsXMPPsubmited && _FeatureActionResult.Status != ResponseStatus.InProgress.ToString())
                        {
                            Logger.InfoFormat("SubmitResponse. Submitted to the agent Uuid: {0}, FeatureActionResult: {1}, chunk: {2}", _ReactiveActionParameters.Uuid, _FeatureActionResult.Status, n);
                            if (n == 0)
                            {
                                if (!XmlFileHelper.RemoveNodeXMLFile(ReactiveXMLParams.xmlRequestFileFullPath, XmlRequestXPathString, typeof(XmlRequest), Logger))
                                {
                                    Logger.InfoFormat("SubmitResponse. Unable to remove XmlRequest node with Uuid {0} from file {1}", _ReactiveActionParameters.Uuid, ReactiveXMLParams.xmlRequestFileFullPath);
                                }
                            }
                            if (!String.IsNullOrEmpty(xmlResultFileNameFullPath)) File.Delete(xmlResultFileNameFullPath);
                        }
                        else
                        {
                            // A final status whose send failed gets an end timestamp written into
                            // its request node. InProgress sends never touch the request file,
                            // whether or not they were delivered.
                            if (_FeatureActionResult.Status != ResponseStatus.InProgress.ToString())
                            {
                                XmlRequest xmlrequest = (XmlRequest)XmlFileHelper.FindObjectInXMLFile(ReactiveXMLParams.xmlRequestFileFullPath, XmlRequestXPathString, typeof(XmlRequest), Logger);
                                xmlrequest.endTimeStamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                XmlFileHelper.UpdateNodeInXMLFile(ReactiveXMLParams.xmlRequestFileFullPath, XmlRequestXPathString, xmlrequest, Logger);
                            }
                            
                            // Only on the first chunk of a Completed result is the whole
                            // FeatureActionResult appended to the request node.
                            if (n == 0 && _FeatureActionResult.Status == ResponseStatus.Completed.ToString())
                            {
                                if (!XmlFileHelper.AppendObject2NodeInXMLFile(ReactiveXMLParams.xmlRequestFileFullPath, XmlRequestXPathString, _FeatureActionResult, Logger))
                                {
                                    Logger.InfoFormat("SubmitResponse. Unable to add response to XmlRequest node with Uuid {0} from file {1}", _ReactiveActionParameters.Uuid, ReactiveXMLParams.xmlRequestFileFullPath);
                                }
                                else
                                {
                                    Logger.InfoFormat("SubmitResponse. Unalbe submit completed request to the agent Uuid: {0}, FeatureActionResult: {1}", _ReactiveActionParameters.Uuid, _FeatureActionResult.Status);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SubmitResponse=> Failed to send message to UI, caught exception: {0} {1}", e.Message, e.StackTrace);
                }
            }
        }
        //=================== Start of Background thread stuff ========================================

        private void StartBackgroundThread()
        {
            // A fresh event and flag per run. The watchdog task waits up to
            // DirectSupportActionTimeout minutes or until StopBackgroundThread signals it.
            _backgroundEvent = new ManualResetEvent(false);
            _actionDone = false;
            Task.Factory.StartNew(() => {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Current thread managed ID #{0} starts backgrougnd WAITING.", currentThread.ManagedThreadId.ToString());
                }
                _backgroundEvent.WaitOne(TimeSpan.FromMinutes(ApplianceConfig.Instance.DirectSupportActionTimeout));
                // Reaching this point with the flag still false means the timeout expired first.
                // The heartbeat is stopped so it does not keep sending, then the worker thread is
                // aborted, which lands in DoWork's ThreadAbortException handler.
                if (!_actionDone)
                {
                    StopHeartbeat();
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.WarnFormat("Background waiting thread is trying to abort current thread managed ID #{0}.", currentThread.ManagedThreadId.ToString());
                    }
                    currentThread.Abort();
                }
            });
        }

        /// <summary>
        /// Setting the flag before the event ensures the watchdog, once woken, sees the action as
        /// done.
        /// </summary>
        public void StopBackgroundThread()
        {
            _actionDone = true;
            if (null != _backgroundEvent)
            {
                _backgroundEvent.Set();
            }
        }
        //=================== End of Background thread stuff ========================================

        private void SubmitResponseWithError(FeatureActionResult featureActionResult)
        {
            if (IsActionType(typeof(FeatureAction_OneResponse)))
            {
                ResetFeatureResult(featureActionResult);
            }
            else
            {
                UpdateFeatureResult(featureActionResult, true);
            }
            featureActionResult.Status = ResponseStatus.FailedTerminated.ToString();
            SubmitResponse(featureActionResult);
        }

        /// <summary>
        /// The given result object is captured by the loop and mutated in place by
        /// UpdateFeatureResult on each tick. DoWork and the abort handler therefore see the same
        /// updated instance.
        /// </summary>
        private void StartHeartbeat(FeatureActionResult resultInProgress)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _resetEvent = new ManualResetEvent(false);
            // The token passed to StartNew only keeps the task from starting if it is already
            // cancelled. Stopping the running loop depends on the IsCancellationRequested check
            // after each wait.
            Task.Factory.StartNew(() => {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Start HEARTBEAT.");
                }
                while (true)
                {
                    // Waits up to HEARTBEAT_INTERVAL seconds, or less if StopHeartbeat sets the
                    // event.
                    _resetEvent.WaitOne(TimeSpan.FromSeconds(HEARTBEAT_INTERVAL));
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Stop HEARTBEAT.");
                        }
                        break;
                    }
                    else
                    {
                        // A true return means resend. When there is no new progress, the same
                        // in-progress result is simply resent every interval.
                        if (UpdateFeatureResult(resultInProgress))
                        {
                            SubmitResponse(resultInProgress);
                        }
                    }
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Can be called more than once and from any thread. Repeated Cancel and Set calls leave
        /// the same state. The Set wakes the loop immediately so it sees the cancellation.
        /// </summary>
        public void StopHeartbeat()
        {
            if (null != _cancellationTokenSource)
            {
                _cancellationTokenSource.Cancel();
            }
            if (null != _resetEvent)
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Merges the finished results from _updateResultList into the head of the in-progress
        /// result JSON, and sets CompleteCount to the number finished. Returns false and stops the
        /// heartbeat once the finished count is no longer below the result count. Example: 5
        /// targets with 2 finished replaces the first 2 entries with the finished results and sets
        /// CompleteCount to "2".
        /// </summary>
        private bool UpdateFeatureResult(FeatureActionResult resultInProgress, bool resetInProgressStatus = false)
        {
            bool keepUpdating = true;
            lock (updateResultLock)
            {
                try
                {
                    if (null != resultInProgress && !String.IsNullOrEmpty(resultInProgress.ActionResultJson))
                    {
                        // With no snapshot and no reset, nothing changes and the method returns
                        // true, so the heartbeat still resends.
                        if (resetInProgressStatus || (null != _updateResultList && _updateResultList.Count() > 0))
                        {
                            // Deserialize current result in progress
                            RTResponse rTResponse = JsonConvert.DeserializeObject<RTResponse>(resultInProgress.ActionResultJson);

                            if (null != rTResponse && null != rTResponse.Result && rTResponse.Result.Count() > 0)
                            {
                                // Update the result from external updateResultList
                                List<Result> _results = rTResponse.Result.ToList();
                                if (null != _results && _results.Count() > 0)
                                {
                                    // With reset, the merge runs even when no snapshot exists or
                                    // the counts are equal.
                                    if (resetInProgressStatus || _results.Count() > _updateResultList.Count())
                                    {
                                        // If _updateResultList not null remove it from head
                                        if (null != _updateResultList && _updateResultList.Count() > 0)
                                        {
                                            // Removing and reinserting the same count keeps the
                                            // list length equal to the target count.
                                            _results.RemoveRange(0, _updateResultList.Count());
                                        }

                                        // Example with 5 targets and 2 finished: the 3 remaining
                                        // InProgress entries become NotCompleted and the first of
                                        // them becomes FailedTerminated, giving Completed,
                                        // Completed, FailedTerminated, NotCompleted, NotCompleted
                                        // after reinsertion.
                                        if (resetInProgressStatus)
                                        {
                                            // Update in-progress status as not completed
                                            foreach (Result _result in _results)
                                            {
                                                if (_result.Status == ResponseStatus.InProgress.ToString())
                                                {
                                                    _result.Status = ResponseStatus.NotCompleted.ToString();
                                                }
                                            }
                                            // Update first Result status as FailedTerminated
                                            if (_results.First().Status == ResponseStatus.NotCompleted.ToString())
                                            {
                                                _results.First().Status = ResponseStatus.FailedTerminated.ToString();
                                            }

                                        }

                                        // If _updateResultList not null insert it in head
                                        if (null != _updateResultList && _updateResultList.Count() > 0)
                                        {
                                            _results.InsertRange(0, _updateResultList);
                                        }

                                        rTResponse.Result = _results.ToArray();
                                        resultInProgress.ActionResultJson = JsonConvert.SerializeObject(rTResponse);

                                        // Update in-progress count
                                        if (null != _updateResultList && _updateResultList.Count() > 0)
                                        {
                                            resultInProgress.CompleteCount = _updateResultList.Count().ToString();
                                        }
                                    }
                                    else
                                    {
                                        StopHeartbeat();
                                        keepUpdating = false;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("UpdateFeatureResult=> Caught exception: {0}", e.Message);
                    }
                }
            }

            return keepUpdating;
        }

        /// <summary>
        /// Used only for OneResponse actions, where no partial snapshot exists. Every InProgress
        /// result becomes FailedTerminated. Parse errors are logged, and the JSON is left
        /// unchanged.
        /// </summary>
        private void ResetFeatureResult(FeatureActionResult resultInProgress)
        {
            try
            {
                if (IsActionType(typeof(FeatureAction_OneResponse)) && null != resultInProgress && !String.IsNullOrEmpty(resultInProgress.ActionResultJson))
                {
                    RTResponse rTResponse = JsonConvert.DeserializeObject<RTResponse>(resultInProgress.ActionResultJson);
                    if (null != rTResponse && null != rTResponse.Result && rTResponse.Result.Count() > 0)
                    {
                        List<Result> _results = rTResponse.Result.ToList();
                        if (null != _results && _results.Count() > 0)
                        {
                            foreach (Result _result in _results)
                            {
                                if (_result.Status == ResponseStatus.InProgress.ToString())
                                {
                                    _result.Status = ResponseStatus.FailedTerminated.ToString();
                                }
                            }
                            rTResponse.Result = _results.ToArray();
                            resultInProgress.ActionResultJson = JsonConvert.SerializeObject(rTResponse);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ResetFeatureResult=> Caught exception: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Wraps LaunchFeatureAction into a FeatureActionResult. CompleteCount is the number of
        /// results, whatever their status, and ActionResultJson holds them in an RTResponse. Any
        /// exception turns the status into Failed.
        /// </summary>
        private FeatureActionResult GetFeatureActionResult(bool launchAction)
        {
            FeatureActionResult feedbackForFeatureAction = new FeatureActionResult();
            try
            {
                feedbackForFeatureAction.Status = ResponseStatus.Completed.ToString();

                Result[] _results = null;
                string actionData = null;
                ResponseStatus _launchActionStatus = ResponseStatus.Completed;
                _launchActionStatus = LaunchFeatureAction(out _results, launchAction, out actionData);
                
                feedbackForFeatureAction.CompleteCount = _results.Count().ToString();
                if (_launchActionStatus != ResponseStatus.Completed)
                {
                    feedbackForFeatureAction.Status = _launchActionStatus.ToString();
                }
                RTResponse rTResponse = new RTResponse();
                rTResponse.Result = _results.ToArray();
                feedbackForFeatureAction.ActionResultJson = JsonConvert.SerializeObject(rTResponse);
                
                // Per-target data gathered by a launch takes priority. Otherwise the controller's
                // response data fills the extended response, and an error message from it fails
                // the result only on a real launch.
                if (launchAction && null != actionData)
                {
                    feedbackForFeatureAction.ExtendedResponse = actionData;
                }
                else
                {
                    string _errorMsg = null;
                    feedbackForFeatureAction.ExtendedResponse = JsonConvert.SerializeObject( _ReactiveController.GetResponseData(out _errorMsg));
                    if (launchAction && !String.IsNullOrEmpty(_errorMsg))
                    {
                        feedbackForFeatureAction.Status = ResponseStatus.Failed.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GetFeatureActionResult=> Caught exception: {0}", e.Message);
                }
                feedbackForFeatureAction.Status = ResponseStatus.Failed.ToString();
            }
            return feedbackForFeatureAction;
        }

        /// <summary>
        /// Runs the action, or its quick response when launchAction is false, and returns the
        /// overall status. Any failed target gives CompletedWithError, and all targets failed gives
        /// Failed. Example: Completed, Failed, Completed gives CompletedWithError. A non-null but
        /// empty target list leaves _isAllFailed true and so returns Failed.
        /// </summary>
        private ResponseStatus LaunchFeatureAction(out Result[] actionResult, bool launchAction, out string actionData)
        {
            ResponseStatus launchActionStatus = ResponseStatus.Completed;
            List<Result> results = new List<Result>();
            List<object> actionDataObjectList = new List<object>();
            bool _isAllFailed = true;

            RequestJson requestJson = _ReactiveActionParameters.RequestJsonGeneric;
            if (null != requestJson && requestJson.Targets != null)
            {
                // OneResponse actions hand all target ids to one ExecuteAction call. This path
                // never fills _updateResultList, so the heartbeat only resends the acknowledgement
                // unchanged.
                if (IsActionType(typeof(FeatureAction_OneResponse)))
                {
                    List<string> targetIdList = new List<string>();
                    foreach (var target in requestJson.Targets)
                    {
                        targetIdList.Add(target.TargetId);
                    }
                    results = ExecuteAction(targetIdList, launchAction);
                    if (results != null && results.Count() > 0)
                    {
                        foreach (Result _result in results)
                        {
                            if (_result.Status == ResponseStatus.Failed.ToString())
                            {
                                launchActionStatus = ResponseStatus.CompletedWithError;
                            }
                            else
                            {
                                _isAllFailed = false;
                                // In the quick pass, Completed results are reported as InProgress
                                // because the work has not run yet.
                                if (!launchAction && _result.Status == ResponseStatus.Completed.ToString())
                                {
                                    _result.Status = ResponseStatus.InProgress.ToString();
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (var target in requestJson.Targets)
                    {
                        object actionDataObject = null;
                        Result execResult = new Result();
                        if (launchAction)
                        {
                            // TargetParameter actions receive the whole Target with its
                            // parameters. Others receive only the id, plus an out slot for
                            // per-target data.
                            if (IsActionType(typeof(FeatureAction_TargetParameter))) {
                                execResult = ExecuteAction(target);
                            }
                            else {
                                execResult = ExecuteAction(target.TargetId, out actionDataObject);
                            }

                            if (null != actionDataObject)
                            {
                                actionDataObjectList.Add(actionDataObject);
                            }

                            if (execResult.Status != ResponseStatus.Completed.ToString())
                            {
                                launchActionStatus = ResponseStatus.CompletedWithError;
                            }
                        }
                        else
                        {
                            if (IsActionType(typeof(FeatureAction_TargetParameter))) {
                                execResult = ExecuteActionQuickResponse(target);
                            }
                            else {
                                execResult = ExecuteActionQuickResponse(target.TargetId);
                            }
                            
                            // A quick response that is not Completed counts as an error, but it
                            // keeps its own status instead of becoming InProgress.
                            if (execResult.Status == ResponseStatus.Completed.ToString())
                            {
                                execResult.Status = ResponseStatus.InProgress.ToString();
                            }
                            else
                            {
                                launchActionStatus = ResponseStatus.CompletedWithError;
                            }

                        }

                        if (execResult.Status != ResponseStatus.Failed.ToString())
                        {
                            _isAllFailed = false;
                        }
                        // Every target's result is appended to the per-request XML file as soon as
                        // it exists, before the next target runs.
                        AgentActionMessageHandler.AppendResultsToXMLFile(xmlResultFileNameFullPath, execResult);

                        results.Add(execResult);
                        if (launchAction)
                        {
                            // While targets remain, a copy of the results so far is published for
                            // the heartbeat. The copy keeps later Adds to results out of the
                            // shared list. After the last target, the heartbeat is stopped
                            // instead.
                            if (results.Count() < requestJson.Targets.Count())
                            {
                                lock (updateResultLock)
                                {
                                    _updateResultList = new List<Result>(results);
                                }
                            }
                            else
                            {
                                StopHeartbeat();
                            }
                        }
                    }
                }

                if (_isAllFailed)
                {
                    launchActionStatus = ResponseStatus.Failed;
                }
            }
            else
            {
                // Without targets, one untargeted result is produced: Completed on launch, or the
                // quick response for an empty target id. The all-failed check does not apply here,
                // so the status stays Completed.
                Result execResult = new Result();
                if (launchAction)
                {
                    execResult.Status = ResponseStatus.Completed.ToString();
                }
                else
                {
                    execResult = ExecuteActionQuickResponse(string.Empty);
                }

                AgentActionMessageHandler.AppendResultsToXMLFile(xmlResultFileNameFullPath, execResult);
                results.Add(execResult);
            }

            // Collected per-target data objects are serialized in a ResponseData with no
            // properties. A quick pass always yields null action data.
            if (launchAction && actionDataObjectList.Count > 0)
            {
                ResponseData respData = new ResponseData();
                respData.Property = null;
                respData.Data = actionDataObjectList.ToArray();
                actionData = JsonConvert.SerializeObject(respData);
            }
            else
            {
                // Do not pass the parameters when quick response
                actionData = null;
            }

            actionResult = results.ToArray();
            return launchActionStatus;
        }

        /// <summary>
        /// Maps the action name onto FeatureAction by case-insensitive name comparison. Returns
        /// Unknown when no value matches.
        /// </summary>
        public FeatureAction GetFeatureAction()
        {
            FeatureAction _featureAction = FeatureAction.Unknown;
            foreach (FeatureAction action in Enum.GetValues(typeof(FeatureAction)))
            {
                if (String.Compare(_ReactiveActionParameters.ActionString, action.ToString(), true) == 0)
                {
                    _featureAction = action;
                    break;
                }
            }
            return _featureAction;
        }

        /// <summary>
        /// True when the action name matches, case-insensitively, any value name of the given enum
        /// type. A type that is not an enum makes Enum.GetValues throw, which is logged and
        /// answered with false.
        /// </summary>
        public bool IsActionType(Type FeatureActionType)
        {
            try
            {
                foreach (var _currentAction in Enum.GetValues(FeatureActionType))
                {
                    if (String.Compare(_ReactiveActionParameters.ActionString, _currentAction.ToString(), true) == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("IsActionType=> Caught exception: {0} {1}", e.Message, e.StackTrace);
                }
            }
            return false;
        }

        /// <summary>
        /// Default per-target actions report Completed with no detail or data. Derived classes
        /// override these overloads to do the real work.
        /// </summary>
        public virtual Result ExecuteAction(string target, out object targetData)
        {
            Result result = new Result();
            result.Target = target;
            result.Status = ResponseStatus.Completed.ToString();
            result.StatusDetail = null;
            result.Parameters = null;
            targetData = null;

            return result;
        }

        public virtual Result ExecuteAction(Target target)
        {
            Result result = new Result()
            {
                Target = target.TargetId,
                Status = ResponseStatus.Completed.ToString(),
                StatusDetail = null,
                Parameters = null
            };

            return result;
        }

        /// <summary>
        /// Default quick responses report Completed with an acknowledgement detail.
        /// LaunchFeatureAction then turns Completed into InProgress.
        /// </summary>
        public virtual Result ExecuteActionQuickResponse(string target)
        {
            Result result = new Result();
            result.Target = target;
            result.Status = ResponseStatus.Completed.ToString();
            result.StatusDetail = string.Format("Received request. Will execute it.");
            result.Parameters = null;

            return result;
        }

        public virtual Result ExecuteActionQuickResponse(Target target)
        {
            Result result = new Result()
            {
                Target = target.TargetId,
                Status = ResponseStatus.Completed.ToString(),
                StatusDetail = string.Format("Received request. Will execute it."),
                Parameters = null
            };

            return result;
        }

        /// <summary>
        /// Default OneResponse action: one Completed result per target id, and an empty list for a
        /// null or empty input. launchAction is ignored here.
        /// </summary>
        public virtual List<Result> ExecuteAction(List<string> targetList, bool launchAction)
        {
            List<Result> results = new List<Result>();
            if (null != targetList && targetList.Count > 0)
            {
                foreach (var target in targetList)
                {
                    Result result = new Result();
                    result.Target = target;
                    result.Status = ResponseStatus.Completed.ToString();
                    result.StatusDetail = null;
                    result.Parameters = null;

                    results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// Builds the XMPP message element. The subject is fixed, the body is the UTF-8 base64 of
        /// ActionResultJson (empty when null), and a properties block carries status, count, this
        /// chunk, the Uuid, and the chunk's 1-based position and total.
        /// </summary>
        private XElement BuildResponse(FeatureActionResult _FeatureActionResult, string extentedResponse, int extendedResponsePart, int extendedResponseTotal)
        {
            XElement rsValue = ReactiveManagementUtil.BuildMessageElement();
            XElement sbjValue = new XElement("subject");
            sbjValue.Value = "ApplianceActionSend";
            XElement bodyValue = new XElement("body");
            UTF8Encoding utf8 = new UTF8Encoding();
            bodyValue.Value = System.Convert.ToBase64String(utf8.GetBytes(_FeatureActionResult.ActionResultJson ?? string.Empty));
            rsValue.Add(sbjValue);
            rsValue.Add(bodyValue);
            XElement prsValue = ReactiveManagementUtil.BuildPropertiesHeader();
            prsValue.Add(ReactiveManagementUtil.BuildXElementForProperty("status", _FeatureActionResult.Status));
            prsValue.Add(ReactiveManagementUtil.BuildXElementForProperty("completeCount", _FeatureActionResult.CompleteCount));
            prsValue.Add(ReactiveManagementUtil.BuildXElementForProperty("extendedResponse", extentedResponse));
            prsValue.Add(ReactiveManagementUtil.BuildXElementForProperty("messageUUID", _ReactiveActionParameters.Uuid));
            prsValue.Add(ReactiveManagementUtil.BuildXElementForProperty("extendedResponsePart", extendedResponsePart.ToString())); // base64 chunk number
            prsValue.Add(ReactiveManagementUtil.BuildXElementForProperty("extendedResponseTotal", extendedResponseTotal.ToString())); // number of chukns
            rsValue.Add(prsValue);
            return rsValue;
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the feature name. Any other name maps to
        /// UNKNOWN_FUNC_MESSAGE_.
        /// </summary>
        private XmppFeatureType GetFeatureType(string feature)
        {
            if (feature == "ServiceController")
            {
                return XmppFeatureType.PING_SERVICE_CONTROL_MESSAGE_;
            }
            else if (feature == "ProcessController")
            {
                return XmppFeatureType.PROCESS_CONTROL_MESSAGE_;
            }
            else if (feature == "RegistryController")
            {
                return XmppFeatureType.REGISTRY_MESSAGE_;
            }
            else if (feature == "DomainController")
            {
                return XmppFeatureType.DOMAIN_CONTROL_MESSAGE_;
            }
            else if (feature == "Overview")
            {
                return XmppFeatureType.COMPUTER_DETAILS_MESSAGE_;
            }
            else if (feature == "PrinterController")
            {
                return XmppFeatureType.PRINTER_CONTROL_MESSAGE_;
            }
            return XmppFeatureType.UNKNOWN_FUNC_MESSAGE_;
        }
    }

    /// <summary>
    /// Shape of the serialized action data sent as the extended response. Data holds the per-target
    /// objects collected in LaunchFeatureAction, and Property is left null there.
    /// </summary>
    public class ResponseData
    {
        public Property[] Property { get; set; }
        public object[] Data { get; set; }
    }
}
