/*
 * An empty settings type; it declares no members.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiSettings { }
}
