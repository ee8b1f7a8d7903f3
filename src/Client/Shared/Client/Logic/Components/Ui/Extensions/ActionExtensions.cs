/*
 * Helpers that pick login and user actions out of an action sequence, treating a null sequence as
 * empty, and set the auto-login flag on authentication login actions.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui.Extensions
{
    public static class ActionExtensions
    {
        public static ILoginAction FindFirstLoginAction(this IEnumerable<IAction> actions)
        {
            // Returns the first match in enumeration order, or null when there is none or the
            // sequence is null.
            foreach (var action in actions.OrEmptyIfNull())
            {
                if (action is ILoginAction loginAction)
                {
                    return loginAction;
                }
            }

            return null;
        }

        public static List<IUserAction> GetUserActions(this IEnumerable<IAction> actions)
        {
            var userActions = new List<IUserAction>();
            // Keeps enumeration order; the result is an empty list, never null.
            foreach (var action in actions.OrEmptyIfNull())
            {
                if (action is IUserAction userAction)
                {
                    userActions.Add(userAction);
                }
            }

            return userActions;
        }

        public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
        {
            // Any other ILoginAction implementation is left unchanged.
            if (action is AuthenticationLoginAction loginAction)
            {
                loginAction.AutoLoginOngoing = autoLoginOngoing;
            }
        }
    }
}
