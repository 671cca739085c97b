using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Thorlabs.MCM301.Plugin;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Shared.Common;
using Thorlabs.MCM301.Shared.Interfaces;
using Thorlabs.MCM301.Shared.SoftwareUpdateService;
using Xunit;

// Every test drives the one controller of the stand-in library.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Thorlabs.MCM301.Tests
{
    /// <summary>
    /// Connects the stand-in's controller as the host and the panel's region adapter do: a
    /// container with the host's services, a DeviceDetail holding the plug-in, and a Controller
    /// made from it. The unit, EEPROM-flag and velocity-ratio files are deleted first.
    /// </summary>
    public sealed class StandInController : IDisposable
    {
        public const string SerialNumber = "101000001";

        public readonly IEventAggregator EventAggregator;
        public readonly IRegionManager RegionManager;
        public readonly RecordingFirmwareService FirmwareService = new RecordingFirmwareService();
        public readonly DeviceDetail Device;
        public readonly MCM301PluginController PluginController;
        public readonly Controller Controller;

        public StandInController(Action<int> prepareDevice = null)
        {
            var container = new UnityContainerProvider();
            ContainerLocator.SetContainerProvider(() => container);
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterSingleton<IRegionManager, RegionManager>();
            container.RegisterInstance<IFirmwareVersionCheckAndUpdateService>(FirmwareService);
            EventAggregator = container.Resolve<IEventAggregator>();
            RegionManager = container.Resolve<IRegionManager>();

            Device = new DeviceDetail { SerialNumber = SerialNumber, FriendlyName = "MCM301", Plugin = new MCM301Plugin(SerialNumber) };
            PluginController = (MCM301PluginController)Device.Plugin.GetControler();
            foreach (byte file in new byte[] { 148, 149, 150, 151, 152 })
            {
                MCM301CommandProvider.SetEFSFileInfo(Hdl, file, 7, 0);
            }
            prepareDevice?.Invoke(Hdl);
            Controller = new Controller(Device);
        }

        public int Hdl => PluginController.Hdl;

        public Slot Linear => Controller.Slots[0];

        public Slot Rotation => Controller.Slots[2];

        /// <summary>
        /// Waits until the first polls have read every slot.
        /// </summary>
        public StandInController Polled()
        {
            WaitUntil(() => Controller.Slots[0].MaximumSpeed > 0 && Controller.Slots[2].MaximumSpeed > 0);
            return this;
        }

        public static byte[] ReadFile(int hdl, byte file, int length)
        {
            var data = new byte[length];
            MCM301CommandProvider.GetEFSFileData(hdl, file, 0, length, data);
            return data;
        }

        public static void WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Closes the device, which ends the polling loop, then destroys the Controller.
        /// </summary>
        public void Dispose()
        {
            PluginController.Disconnect();
            Controller.Destroy();
        }
    }

    public class RecordingFirmwareService : IFirmwareVersionCheckAndUpdateService
    {
        public int Requests;
        public DeviceVersionInfo Last;

        public void RequestFirmwareUpdateCheck(DeviceVersionInfo deviceVersionInfo)
        {
            Interlocked.Increment(ref Requests);
            Last = deviceVersionInfo;
        }
    }

    /// <summary>
    /// The stand-in's own control of the device: plugging a stage in or out of a slot, and reading
    /// a stored joystick mapping.
    /// </summary>
    internal static class StandInLibrary
    {
        [DllImport("MCM301Lib", EntryPoint = "StandInSetPnpStatus")]
        public static extern int SetPnpStatus(byte slot, uint status);

        [DllImport("MCM301Lib", EntryPoint = "StandInGetEepromJoystickMapIn")]
        public static extern int GetEepromJoystickMapIn(byte port, byte index, ref JoystickMapInStruct info);
    }
}
