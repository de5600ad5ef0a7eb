using System;
using System.Collections.Generic;

namespace dradaria.agent.ReactiveManagement
{
    /// <summary>
    /// Different kind of actions.
    /// </summary>
    public enum FeatureAction
    {
        List,
        Start, Stop, Restart, Pause, Resume, SetStartupMode, SetLogOnAs, SetPriority,
        InUseData, GetKey, NewKey, DeleteKey, RenameKey,
        NewValue, DeleteValue, RenameValue, SetValueData, SetPermission,
        ListUsers, UnlockUser, DeleteUser, EnableUser, DisableUser, ResetPwd,
        SetDefault, Delete, MapNetworkPrinter, ListJobs, CancelJob, PauseJob, RestartJob, ResumeJob,
        PrintTestPage,
        EnableStartup, DisableStartup,
        Uninstall,
        Reboot,
        SafeModeReboot,
        Shutdown,
        Download, Upload, DeleteElement, Copy, Rename,
        LogRetrieval,
        History,
        Unknown
    };
    /// <summary>
    /// Non-relaid actions need to quick response.
    /// </summary>
    public enum FeatureAction_QuickResponse
    {
        Download,
        Upload,
        DeleteElement,
        Copy,
        Uninstall,
        LogRetrieval
    };
    /// <summary>
    /// Actions need to be delayed until reboot.
    /// </summary>
    public enum FeatureAction_DelayReboot
    {
        SetStartupMode, SetLogOnAs,
        NewKey, DeleteKey, RenameKey,
        NewValue, DeleteValue, RenameValue, SetValueData, SetPermission,
        UnlockUser, DeleteUser, EnableUser, DisableUser, ResetPwd,
        SetDefault, Delete, MapNetworkPrinter, CancelJob, PauseJob, RestartJob, ResumeJob,
        PrintTestPage,
        EnableStartup, DisableStartup,
        Uninstall,
        Download, Upload, DeleteElement, Copy, Rename
    };
    /// <summary>
    /// Non-related actions not need repetitive response.
    /// </summary>
    public enum FeatureAction_OneResponse
    {
        Download
        ,LogRetrieval
    };
    /// <summary>
    /// Different parameter for different features.
    /// </summary>
    public enum ServiceActionParameter
    { TimeOut, StartupMode, LogOnType, AllowInteract, AccountDetail }
    public enum ProcessActionParameter
    { AccountName, AccountDetail, Priority }
    public enum RegistryActionParameter
    { Key, ValueName, ValueType, ValueData, Depth }
    public enum ADActionParameter
    { AccountName, AccountDetail, UserPwd, ChangePasswordAtNextLogon, UnlockUser, Domain }
    public enum PrinterActionParameter
    { PrinterName, UserAccountName }
    public enum StartupActionParameter
    { UserSID }
    public enum CommandPromptActionParameter
    { timeout }
    public enum FileSystemActionParameter
    { path, sourcePath, depth, conflictMode, transferUUID }
    public enum FeatureAction_TargetParameter
    { Copy }
    public enum ResponseParameter
    { source, dest, detail, rename, error, skip, newFileName }
    public enum ReactiveFeatureName
    {
        Overview,
        ServiceController,
        ProcessController,
        RegistryController,
        DomainController,
        PrinterController,
        ApplicationController,
        StartupController,
        PowerManagementController,
        FileSystemController,
        UserListController,
        CommandPrompt,
        Unknown
    };
    /// <summary>
    /// Response status.
    /// </summary>
    public enum ResponseStatus
    {
        Completed,
        CompletedWithError,
        NotCompleted,
        InProgress,
        Failed,
        FailedTerminated,
        FailedCrashed,
        Unknown
    };

}
