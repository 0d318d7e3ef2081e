/*
 * A view model that scans the selected local IP addresses for Modbus devices and lets the user
 * pick one of the results. Starting a scan subscribes three scanner handlers: progress and found
 * events update Progress and Devices, and the done handler removes all three and pushes a full
 * refresh. Selections live as IsSelected flags on the address and device objects. A chosen device
 * reaches other views through the session keys "Devices" and "SelectedDevice" before navigating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using QuateLin.Framework.AppUtils;
using QuateLin.Modbus.Models;
using QuateLin.Stonehenge.Core;
using QuateLin.Stonehenge.ViewModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ModbusExplorer.ViewModels;

public class ScanVm : ActiveViewModel
{
    private readonly ILogger _logger;
    private readonly DeviceScanner _deviceScanner;
    private readonly UnitScanner _unitScanner;

    public ScanVm(ILogger logger, AppSession session) : base(session)
    {
        _logger = logger;
        _deviceScanner = new DeviceScanner();
        _unitScanner = new UnitScanner(logger);
    }

    public override void OnDispose()
    {
        // Stops a scan that may still be running before the scanner is disposed.
        _deviceScanner.Terminate();
        _deviceScanner.Dispose();
    }

    public override void OnLoad()
    {
        // Rebuilt on every load, so earlier address selections start out cleared.
        IpAddresses = _deviceScanner.IpAddresses.Select(ip => new ScanAddress(ip)).ToArray();
    }

    [ActionMethod]
    public void SelectIpAddress(string ipAddress, bool selected)
    {
        // An address not in the list is ignored without error.
        var address = IpAddresses.FirstOrDefault(a => a.IpAddress == ipAddress);
        if (address != null)
            address.IsSelected = selected;
    }

    [ActionMethod]
    public void SelectDevice(string deviceId)
    {
        foreach (var device in Devices)
        {
            // Every device is updated, so at most the matching one stays selected; an unknown id
            // deselects all and leaves SelectedDevice null.
            device.Select(device.Id == deviceId);
        }

        SelectedDevice = Devices.FirstOrDefault(d => d.Id == deviceId);
    }

    [ActionMethod]
    public void AddSelectedDevice()
    {
        var device = Devices.FirstOrDefault(a => a.IsSelected);
        if (device == null)
            return;
        AddDevice(device.Id);
    }

    [ActionMethod]
    public void AddDevice(string deviceId)
    {
        var device = Devices.FirstOrDefault(a => a.Id == deviceId);
        if (device == null)
            return;

        // Reuses the session's list if present, otherwise starts a new one; the reassignment
        // stores the new list in the session.
        var deviceList = Session["Devices"] as List<ModbusDeviceModel> ?? new List<ModbusDeviceModel>();
        deviceList.Add(device);
        Session["Devices"] = deviceList;
        
        NavigateTo("explorer");
    }

    [ActionMethod]
    public void StartUnitScan()
    {
        var device = Devices.FirstOrDefault(d => d.IsSelected);
        if (device == null)
            return;
        // A device whose address string does not parse is skipped silently.
        if (!IPAddress.TryParse(device.Parameters.IPAddress, out var ipAddress))
            return;
        
        _unitScanner.ScanUnits(ipAddress, device.Parameters.IPPort);
    }

    [ActionMethod]
    public void StartDeviceScan()
    {
        Progress = 0;
        // Results from the previous scan are dropped before the new one starts.
        Devices.Clear();

        var selectedAddresses = IpAddresses.Where(a => a.IsSelected).Select(a => a.Address).ToArray();

        // Handlers are added per scan and removed in DeviceScannerOnDone; without that removal, a
        // second scan would raise each event twice.
        _deviceScanner.Progress += DeviceScannerOnProgress;
        _deviceScanner.Found += DeviceScannerOnFound;
        _deviceScanner.Done += DeviceScannerOnDone;
        _deviceScanner.StartScanAddresses(selectedAddresses);
    }

    [ActionMethod]
    public void StopDeviceScan()
    {
        if (!_deviceScanner.IsActive)
            return;
        _deviceScanner.Terminate();
        // Runs the done handler directly so the handlers are removed and the view is refreshed
        // after a manual stop.
        DeviceScannerOnDone();
    }

    private void DeviceScannerOnProgress(int progress)
    {
        _logger.LogTrace("ScannerOnProgress: {Progress}%", progress);
        Progress = progress;
        NotifyPropertyChanged(nameof(Progress));
        // Pushes the value at once so progress is visible while the scan runs.
        Session.UpdatePropertiesImmediately();
    }

    private void DeviceScannerOnDone()
    {
        _logger.LogTrace("ScannerOnDone");
        _deviceScanner.Progress -= DeviceScannerOnProgress;
        _deviceScanner.Found -= DeviceScannerOnFound;
        _deviceScanner.Done -= DeviceScannerOnDone;
        NotifyAllPropertiesChanged();
        Session.UpdatePropertiesImmediately();
    }

    private void DeviceScannerOnFound(ModbusDeviceModel deviceModel)
    {
        _logger.LogTrace("ScannerOnFound: {Device}", deviceModel.Parameters.ToString());
        Devices.Add(deviceModel);
        // Sends only the device list, so each found device appears immediately.
        Session.UpdatePropertyImmediately(nameof(Devices));
    }

    [ActionMethod]
    public void PeekValue()
    {
        if (SelectedDevice == null)
            return;

        Session["SelectedDevice"] = SelectedDevice;
        NavigateTo("peek");
    }

    public bool CanStartDeviceScan => IpAddresses.Any(a => a.IsSelected);
    public bool DeviceScannerActive => _deviceScanner.IsActive;

    public int Progress { get; private set; }
    public ModbusDeviceModel? SelectedDevice { get; private set; }
    public bool CanStartUnitScan => Devices.FirstOrDefault(d => d.IsSelected) != null;

    public ScanAddress[] IpAddresses { get; private set; } = Array.Empty<ScanAddress>();
    public List<ModbusDeviceModel> Devices { get; private set; } = new List<ModbusDeviceModel>();
}
