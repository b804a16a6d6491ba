namespace CarrierSIM.Core;

// The parts of SharedComm.AppStatus; nothing reads their contents yet.

public static class PhoneDetector
{
    public sealed record BasicInfo;
}

public static class Net
{
    public sealed record LinkandERB;
}

public static class AT
{
    public sealed record CESQ;
}
