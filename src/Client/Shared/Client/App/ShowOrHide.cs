/*
 * A two-valued choice between showing and hiding.
 */
namespace Shared.Client.App
{
    public enum ShowOrHide
    {
        Show,
        Hide
    }
}
