using System;
using System.Linq;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using ToastHelper;
using Windows.Devices.Enumeration;

namespace SenseSettingsBackgroundTask
{
    /// <summary>
    /// Keeps the last seen location access state in LocalSettings "Location". Shows a toast when it
    /// changes while the passive sensor group is user-enabled.
    /// </summary>
    public sealed class SenseLocationStateTask : IBackgroundTask
    {
        /*
		* Run method for SenseLocationStateTask component. Based on the trigger received from background task framework, 
		* appropriate actions are picked up.
		* */
        public void Run(IBackgroundTaskInstance taskInstance)
        {

			// Get a deferral so that the task is not completed before the work below has finished
			var deferral = taskInstance.GetDeferral();

            try
            {
                //Check to see of the user has disabled the location access from Settings app.
                //If access is disabled, reset the Location status in Sense settings.
                DeviceAccessInformation dai = DeviceAccessInformation.CreateFromDeviceClass(DeviceClass.Location);

                // Only DeniedBySystem counts as off; any other status, including DeniedByUser, is
                // stored as on.
                bool locationStatus = dai.CurrentStatus != DeviceAccessStatus.DeniedBySystem;
                //Get the existing location status.
                var settings = ApplicationData.Current.LocalSettings;
                if (settings.Values.ContainsKey("Location"))
                {
                    // The cast throws if a non-bool is stored under "Location"; the outer catch
                    // then ends the run with nothing changed.
                    if ((bool)settings.Values["Location"] != locationStatus)
                    {
                        // Stored before the RPC calls, so a failing RPC still records the change
                        // and the toast is not retried on the next run.
                        settings.Values["Location"] = locationStatus;

						// Show alert only if passive sensing is enabled by the user
						bool isAPDetectionOn = false;
						SenseInternalPRT.SenseInterface senseService = new SenseInternalPRT.SenseInterface();
						// A non-zero result means the RPC failed, and the toast is then
						// suppressed.
						if (senseService.InitializeRPC() == 0)
						{
							SenseInternalPRT.SensorGroupAccess outState = SenseInternalPRT.SensorGroupAccess.UserPaused;
							senseService.GetGroupState((byte)SenseInternalPRT.ENUM_Group.Passive, out outState);
							//check if State is depandent on User's choice;
							isAPDetectionOn = outState == SenseInternalPRT.SensorGroupAccess.UserEnabled;
						}

						if (senseService != null)
						{
							// Called even when InitializeRPC failed.
							senseService.DeinitializeRPC();
						}

						if (isAPDetectionOn)
						{
							HandleSenseApiStateChangedTrigger();
						}
                    }
                }
                else
                {
                    // The first run only records a baseline and shows no toast.
                    settings.Values.Add("Location", locationStatus);
                }
            }
            catch (Exception)
            {
            }

            deferral.Complete();
        }

        internal void HandleSenseApiStateChangedTrigger()
        {
            try
            {
                ToastUtils.SendToast(null, ToastUtils.GetLocationChangedToastText(),"");
            }
            catch (Exception)
            {
            }
        }
    }
}
