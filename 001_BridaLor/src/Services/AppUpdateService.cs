using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using BridaLor.Models;

namespace BridaLor.Services;

/// <summary>
/// Failed and InstallationBlocked are end states a check can stop in; NotChecked is the zero
/// default.
/// </summary>
public enum UpdateState
{
    NotChecked,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    InstallationBlocked,
    LaunchingInstaller,
    Failed
}

public enum FirmwareUpdateState
{
    NotChecked,
    Checking,
    UpToDate,
    UpdateAvailable,
    Preparing,
    Failed
}
