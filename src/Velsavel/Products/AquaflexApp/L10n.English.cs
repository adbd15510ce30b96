/*
 * Holds the English text for each string key of L10n. Localize looks a key up here and returns the
 * key itself when no entry matches, so a missing entry shows its key instead of failing. SetLocale
 * changes only LocaleCulture, which formats arguments, and never picks another table, so every
 * locale reads these strings. Alert pairs keep a short title under one key and the question under
 * the same key with Message appended, as Chart_AlertDelete and Chart_AlertDeleteMessage.
 */
using System.Collections.Generic;

namespace Velsavel.Products.AquaflexApp
{
    public static partial class L10n
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer and are grouped by a prefix (Chart_,
        /// Connect_, Label_, Settings_). The initializer calls Add for each pair, so a duplicate
        /// key throws while L10n's static fields are set up, and the first use of L10n then fails
        /// with a TypeInitializationException. When Localize gets arguments it passes the text to
        /// string.Format, so a literal brace added to an entry must be written as {{ or }}. None of
        /// these entries has placeholders, so any arguments passed leave the text unchanged.
        /// </summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "Chart_AlertDelete", "Delete chart" },
            { "Chart_AlertDeleteMessage", "Are you sure you want to delete this chart? Its sensors and readings are kept." },
            { "Chart_EmptyChart", "No chart yet: connect a sensor, import data or create a chart" },
            { "Chart_Export", "Export chart" },
            { "Chart_Note", "Note" },
            { "Chart_Rainfall", "Rainfall" },

            { "Connect_AlertChangeMode", "Change sensor mode" },
            { "Connect_AlertChangeModeMessage", "Changing the mode restarts the sensor's logging. Do you want to continue?" },
            { "Connect_AlertDownloadComplete", "Download complete" },
            { "Connect_AlertDownloadCompleteMessage", "The readings have been downloaded and saved. Do you want to close the wizard?" },
            { "Connect_AlertInterval", "Change log interval" },
            { "Connect_AlertIntervalMessage", "Changing the log interval sets the sensor's clock and restarts its logging. Do you want to continue?" },
            { "Connect_AlertSetTime", "Set time" },
            { "Connect_AlertSetTimeMessage", "Set the sensor's clock to this computer's time?" },
            { "Connect_DownloadFailed", "The download failed. Check the connection and try again." },
            { "Connect_DownloadStart", "Download the readings logged by the sensor." },
            { "Connect_DownloadStarting", "Downloading readings..." },
            { "Connect_SyncCompleteFor", "Sync complete for" },
            { "Connect_SyncFailedFor", "Sync failed for" },
            { "Connect_SyncStartedFor", "Syncing" },

            { "Label_Add", "Add" },
            { "Label_Aquaflex", "Aquaflex" },
            { "Label_Back", "Back" },
            { "Label_Cancel", "Cancel" },
            { "Label_Check", "Check" },
            { "Label_Checking", "Checking..." },
            { "Label_Close", "Close" },
            { "Label_Connect", "Connect" },
            { "Label_Download", "Download" },
            { "Label_Install", "Install" },
            { "Label_Next", "Next" },
            { "Label_Open", "Open" },
            { "Label_Save", "Save" },
            { "Label_Test", "Test" },

            { "Settings_AlertDelete", "Delete sensor" },
            { "Settings_AlertDeleteMessage", "Are you sure you want to delete this sensor? All its readings and notes will be deleted." },
            { "Settings_AlertSyncDelete", "Delete sync setting" },
            { "Settings_AlertSyncDeleteMessage", "Are you sure you want to delete this sync setting?" },
            { "Settings_ConnectSensorWizardTitle", "Aquaflex Setup" },
            { "Settings_DatabaseMaintenance", "Database maintenance" },
            { "Settings_DatabaseMaintenanceMessage", "The database will now be updated to the latest version. A backup copy is kept until the update is complete." },
            { "Settings_SoftwareVersion", "Software version" },
            { "Settings_SyncAddTestDescriptionFailed", "No sensor was found on this port. Check the cable and the port, and try again." },
            { "Settings_SyncAddTestDescriptionScan", "Looking for a sensor..." },
            { "Settings_UpdateDescriptionAvailable", "An update is available" },
            { "Settings_UpdateDescriptionCheck", "Checking for updates..." },
            { "Settings_UpdateDescriptionCheckFailed", "Could not check for updates. Try again later." },
            { "Settings_UpdateDescriptionCheckNone", "You have the latest version." },
            { "Settings_UpdateDescriptionComplete", "Downloading the update; it installs when the download is complete." },
            { "Settings_UpdateDescriptionDownloadFailed", "The update could not be downloaded. Try again later." },
        };
    }
}
