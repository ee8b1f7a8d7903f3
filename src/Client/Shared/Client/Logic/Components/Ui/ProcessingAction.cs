/*
 * Adds a Processing flag to an action. The flag is cleared automatically when input is received or
 * the action is cancelled, and OnProcessingDone is raised whenever it is set to false.
 */
namespace Shared.Client.Logic.Components.Ui;

public abstract class ProcessingAction : Action, IProcessingAction
{
    private bool _processing;

    public bool Processing
    {
        get => _processing;
        set
        {
            _processing = value;

            if (!_processing)
            {
                OnProcessingDone?.Invoke();
            }
        }
    }

    public event ProcessingDoneDelegate? OnProcessingDone;

    protected ProcessingAction()
    {
        OnStateChange += HandleStateChanged;
    }

    private void HandleStateChanged(ActionState state)
    {
        if (state is ActionState.UserInputReceived or ActionState.Cancelled)
        {
            Processing = false;
        }
    }

    /// <summary>
    /// Processing stays true only until SubmitAsync raises OnStateChange with UserInputReceived.
    /// That resets the flag and raises OnProcessingDone before the OnUserInputAsync handlers run.
    /// </summary>
    protected async Task SubmitWithProcessingAsync()
    {
        Processing = true;

        await SubmitAsync().ConfigureAwait(false);
    }
}
