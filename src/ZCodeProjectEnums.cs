/*
 * Enumerations for a ZCode project's setup, giving a coarse status with waiting and failure
 * outcomes and a finer state naming the surface currently seen.
 */
using System.Text.Json;
using System.Windows.Automation;

namespace VideoToObsidian.Setup
{
    internal enum ZCodeProjectUiStatus
    {
        Registered,
        WaitingSignIn,
        WaitingTrust,
        WaitingStartup,
        WaitingProjectVerification,
        UnsupportedUI,
        Failed
    }

    internal enum ZCodeProjectState
    {
        /// <summary>
        /// Unknown is first, so it is the default of an unset field.
        /// </summary>
        Unknown,
        WaitingSignIn,
        WaitingWindow,
        ExistingProject,
        Editor,
        FolderPicker,
        TrustPrompt,
        Registered,
        Error,
        ProjectInspector
    }
}
