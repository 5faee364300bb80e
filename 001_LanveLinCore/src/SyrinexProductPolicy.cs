namespace LanveLin.Core;

/// <summary>Private keeps everything on this PC; LocalOnly and Offline are its older names.</summary>
public enum SyrinexOperatingMode
{
    Private, ConnectedPrivate, CloudAssist,
    LocalOnly = Private, Offline = Private
}

/// <summary>The connected-provider view of the operating mode.</summary>
public enum ConnectedMode
{
    LocalOnly, ConnectedPrivate, CloudBoost,
    CloudConnected = CloudBoost
}
