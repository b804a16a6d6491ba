/*
 * Bundles device info, mobile link and signal readings into one status record.
 */
#nullable disable

using CarrierSIM.Core;

namespace CarrierSIM {

    public static class SharedComm
    {
        public record class AppStatus(PhoneDetector.BasicInfo Basic, Net.LinkandERB Mobile, AT.CESQ Signal);
    }
}
