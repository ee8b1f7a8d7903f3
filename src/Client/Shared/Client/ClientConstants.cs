/*
 * Shared client constants, including a length and a placeholder string used for Spa values.
 */
namespace Shared.Client
{
    public static class ClientConstants
    {
        public const string SiteConfigStaticId = "staticid";
        public const string ProductName = "Evsatix SDP";
        public const int LeftSpaLength = 4;
        public const string SpaPlaceHolder = "...";
    }
}
