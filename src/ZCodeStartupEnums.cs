/*
 * Enumerations classifying a ZCode startup screen: the kind of surface shown, the reason reported
 * for it, and whether a node is text, a button or something else.
 */
using System.Text.Json;
using System.Windows.Automation;
using Automation = System.Windows.Automation.AutomationElement;

namespace VideoToObsidian.Setup
{
    internal enum ZCodeStartupSurfaceKind
    {
        /// <summary>
        /// This is the zero value, so an unset field of this type reads as Unknown.
        /// </summary>
        Unknown = 0,
        SignIn = 1,
        Onboarding = 2,
        LocalDataStartup = 3,
        StartupFailed = 4
    }

    internal enum ZCodeStartupReason
    {
        /// <summary>
        /// This is the zero value and the default for an unset reason.
        /// </summary>
        UnknownSurface = 0,
        SignInRequired = 1,
        FirstRunSetupRequired = 2,
        LocalDataInitializing = 3,
        LocalDataUpgrading = 4,
        LocalDataWaiting = 5,
        LocalDataSaving = 6,
        LocalDataFinishing = 7,
        LocalDataPreparing = 8,
        StartupPreparationFailed = 9,
        StartupWindowNotReady = 10
    }

    internal enum ZCodeStartupNodeKind
    {
        Text = 0,
        Button = 1,
        Other = 2
    }
}
