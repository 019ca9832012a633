using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using ToastHelper;
using SenseInternalPRT;

namespace SenseSettingsBackgroundTask
{
    /// <summary>
    /// Detects a change in the running sense service version against LocalSettings and shows a
    /// one-time "learn more" toast.
    /// </summary>
    public sealed class SenseServiceVersionTask : IBackgroundTask
    {
        // Key names
        private const string SENSE_SERVICE_VERSION = "SenseServiceVersion";
        private const string SENSE_SERVICE_UPDATE_DATE = "SenseServiceUpdateDate";

        /*
         * Run method for SenseServiceVersionTask component. Based on the trigger received from background task framework, 
         * appropriate actions are picked up.
         * */
        public void Run(IBackgroundTaskInstance taskInstance)
        {
            // Get a deferral so that the task is not completed before the work below has finished
			var deferral = taskInstance.GetDeferral();

            SenseInterface srv = new SenseInterface();
            APIVersion result;

            // GetAPIVersion runs only if InitializeRPC returned 0. On any non-zero result nothing
            // is read or written, but DeinitializeRPC still runs.
            if (srv.InitializeRPC() == 0 && srv.GetAPIVersion(out result) == 0)
            {
                // When the stored service version differs from the running one, the time is stored in SENSE_SERVICE_UPDATE_DATE. While less than 48 hours have passed since then, the toast is shown once and the stored values are removed
                var settings = ApplicationData.Current.LocalSettings;
                // With no stored settings nothing is recorded, so without a SENSE_SERVICE_VERSION
                // key no change is ever detected.
                if (settings.Values.Count > 0)
                {
                    if (settings.Values.ContainsKey(SENSE_SERVICE_UPDATE_DATE))
                    {
                        string updateDate = settings.Values[SENSE_SERVICE_UPDATE_DATE] as string;
                        try
                        {
                            // The date is stored as a FILETIME tick count in decimal text. A
                            // missing or non-string value makes Int64.Parse throw, and the catch
                            // leaves both keys as they are.
                            DateTime serviceUpdateAppear = DateTime.FromFileTime(Int64.Parse(updateDate));
                            // A date older than two days is kept and nothing is shown. Because
                            // this branch is checked first, later version changes are then not
                            // recorded.
                            if (serviceUpdateAppear.AddDays(2) > DateTime.Now)
                            {
                                // Both keys are removed, so the toast shows once and a new version
                                // is only tracked after SENSE_SERVICE_VERSION is stored again.
                                settings.Values.Remove(SENSE_SERVICE_UPDATE_DATE);
                                if (settings.Values.ContainsKey(SENSE_SERVICE_VERSION))
                                {
                                    settings.Values.Remove(SENSE_SERVICE_VERSION);
                                }

                                ShowLearnMoreToast();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else if (settings.Values.ContainsKey(SENSE_SERVICE_VERSION))
                    {
                        if (!(settings.Values[SENSE_SERVICE_VERSION] as string).Equals(result.ServiceVersion))
                        {
                            // Only the date is written and the stored version stays. The date key
                            // keeps this branch from running again until it is removed.
                            settings.Values[SENSE_SERVICE_UPDATE_DATE] = DateTime.Now.ToFileTime().ToString();
                        }
                    }
                }
            }

            srv.DeinitializeRPC();
            deferral.Complete();
        }

        internal void ShowLearnMoreToast()
        {
            try
            {
                ToastUtils.SendToast(null, ToastUtils.GetLearnMoreToastText(), "");
            }
            catch (Exception)
            {
            }
        }
    }
}
