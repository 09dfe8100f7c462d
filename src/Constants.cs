/*
 * Version texts: the release candidate suffix shown in the title, and the sensor firmware version
 * that names the sensor hex files <AJS_VERSION>-32.hex and <AJS_VERSION>-48.hex.
 */
namespace NormeLix
{
    public static class Constants
    {
        public const string ReleaseCandidateVersion = "";
        public const string AJS_VERSION = "209";
    }
}
