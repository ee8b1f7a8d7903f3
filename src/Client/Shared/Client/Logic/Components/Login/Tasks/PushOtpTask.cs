namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// A push OTP approval running in the background. <see cref="Canceled"/> tells the task to give up
    /// (its result is then ignored); <see cref="HasResult"/> is set once it has an accepted result.
    /// </summary>
    public class PushOtpTask
    {
        private volatile bool _canceled;
        private volatile bool _hasResult;

        public Task Task { get; set; }

        public bool Canceled
        {
            get => _canceled;
            set => _canceled = value;
        }

        public bool HasResult
        {
            get => _hasResult;
            set => _hasResult = value;
        }
    }
}
