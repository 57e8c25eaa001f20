namespace DorreRel.Core.Models;

/// <summary>the device's own view of its internet</summary>
public enum DeviceInternetStatus { Online, Offline, Unknown }

/// <summary>how far the selected device target is trusted</summary>
public enum DeviceTrust { Direct, Verified, Unverified }

/// <summary>how the device got its internet</summary>
public enum InternetProvisionMethod { AlreadyOnline, Ics, StaJoin }
